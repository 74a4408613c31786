/*
 * Defines the result, error and settings types that carry a runtime engine install over SSH. A
 * command's exit status and signal are reduced to a bootstrap outcome, and the exit codes 49 to 53
 * map to named cases, next to string markers for the same conditions. Failures surface as
 * exceptions that either copy a command result or record whether a rollback ran, whether it
 * succeeded and whether the commit outcome is unknown. Connection settings hold credentials but
 * print them redacted.
 */
using System.Security.Cryptography;
using DrareTor.ProjectModel;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DrareTor.Studio.Services;

public sealed record RuntimeEngineInstallResult(
    string RemotePackagePath,
    long PackageBytes,
    RuntimeSshHostKeyInfo HostKey,
    IReadOnlyList<RuntimeSshCommandResult> BootstrapSteps,
    bool ServiceStarted = true);

public sealed record RuntimeSshCommandResult(
    int? ExitStatus,
    string? ExitSignal,
    string StandardOutput,
    string StandardError,
    string RawStandardError = "")
{
    /// <summary>
    /// A null exit status counts as failure even with no signal, because null never equals 0.
    /// </summary>
    public bool Success => ExitStatus == 0 && string.IsNullOrWhiteSpace(ExitSignal);

    /// <summary>
    /// CLIXML error text is decoded into StandardError, and the undecoded text moves to
    /// RawStandardError. For other text, RawStandardError is filled from StandardError only when it
    /// is still empty. An already-set raw copy is therefore kept, and the record is returned
    /// unchanged.
    /// </summary>
    public RuntimeSshCommandResult WithDecodedErrorStream() =>
        PowerShellErrorStream.IsClixml(StandardError)
            ? this with { StandardError = PowerShellErrorStream.Decode(StandardError), RawStandardError = StandardError }
            : RawStandardError.Length > 0
                ? this
                : this with { RawStandardError = StandardError };

    public RuntimeBootstrapOutcome Outcome => RuntimeBootstrapOutcomes.Classify(ExitStatus, ExitSignal);
}

public static class RuntimeBootstrapOutcomes
{
    public const string LegacyPresentMarker = "LEGACY_RUNTIME_PRESENT";
    public const string CheckFailedMarker = "LEGACY_CHECK_FAILED";
    public const string StagingPrepareFailed = "STAGING_PREPARE_FAILED";
    public const string StagingAccessDenied = "STAGING_ACCESS_DENIED";
    public const string StagingCleanupFailed = "STAGING_CLEANUP_FAILED";

    /// <summary>
    /// The signal and null checks run before the code is read, so status 0 with signal "KILL"
    /// yields TransportFailure rather than Completed. Any unlisted code, such as 1 or 127, becomes
    /// Refused.
    /// </summary>
    public static RuntimeBootstrapOutcome Classify(int? exitStatus, string? exitSignal) =>
        !string.IsNullOrWhiteSpace(exitSignal) || exitStatus is null
            ? RuntimeBootstrapOutcome.TransportFailure
            : exitStatus.Value switch
            {
                0 => RuntimeBootstrapOutcome.Completed,
                49 => RuntimeBootstrapOutcome.LegacyRuntimePresent,
                50 => RuntimeBootstrapOutcome.CheckFailed,
                51 => RuntimeBootstrapOutcome.StagingAccessDenied,
                52 => RuntimeBootstrapOutcome.StagingCleanupFailed,
                53 => RuntimeBootstrapOutcome.StagingPrepareFailed,
                _ => RuntimeBootstrapOutcome.Refused
            };
}

public sealed record RuntimeBootstrapCommandPlan(
    RuntimeBootstrapAction Action,
    RuntimeTargetOperatingSystem OperatingSystem,
    string Command,
    string RemotePackagePath);

/// <summary>
/// Values are stored as given, and host, port and timeouts are not checked here.
/// </summary>
public sealed class RuntimeSshConnectionSettings(
    string host,
    int port,
    string username,
    string? password,
    string? privateKeyPath,
    string? privateKeyPassphrase,
    string? expectedHostKeyFingerprint,
    bool captureHostKeyOnly,
    TimeSpan connectTimeout,
    TimeSpan operationTimeout)
{
    public string Host { get; } = host;
    public int Port { get; } = port;
    public string Username { get; } = username;
    public string? Password { get; } = password;
    public string? PrivateKeyPath { get; } = privateKeyPath;
    public string? PrivateKeyPassphrase { get; } = privateKeyPassphrase;
    public string? ExpectedHostKeyFingerprint { get; } = expectedHostKeyFingerprint;
    public bool CaptureHostKeyOnly { get; } = captureHostKeyOnly;
    public TimeSpan ConnectTimeout { get; } = connectTimeout;
    public TimeSpan OperationTimeout { get; } = operationTimeout;
    /// <summary>
    /// IsNullOrEmpty means a whitespace-only password still counts as present. HasPrivateKey, by
    /// contrast, ignores whitespace-only paths.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(Password);
    public bool HasPrivateKey => !string.IsNullOrWhiteSpace(PrivateKeyPath);
    /// <summary>
    /// The password and key values never reach this string. With no pinned fingerprint, the text
    /// shows "discovery" in its place.
    /// </summary>
    public override string ToString() =>
        $"SSH {Username}@{Host}:{Port}; password=[redacted]; privateKey=[redacted]; hostKey={ExpectedHostKeyFingerprint ?? "discovery"}";
}

public sealed class RuntimeSshHostKeyRequiredException : InvalidOperationException
{
    public RuntimeSshHostKeyRequiredException()
        : base("A pinned SHA256 SSH host-key fingerprint is required before a remote operation.")
    {
    }
}

/// <summary>
/// The message lists the observed key first and the pinned one second. Both are also kept as
/// properties.
/// </summary>
public sealed class RuntimeSshHostKeyMismatchException(string expected, string actual) : InvalidOperationException(
    $"The SSH host key of the node ({actual}) does not match the pinned fingerprint ({expected}).")
{
    public string Expected { get; } = expected;
    public string Actual { get; } = actual;
}

/// <summary>
/// The message uses "unknown" when the exit status is null. It appends the trimmed error text after
/// a colon, or ends with a period when that text is blank. The result's fields are copied at
/// construction, including the Outcome derived from status and signal.
/// </summary>
public sealed class RuntimeSshCommandException(RuntimeBootstrapAction action, RuntimeSshCommandResult result) : InvalidOperationException(
    $"The remote step '{action}' ended with exit code {result.ExitStatus?.ToString() ?? "unknown"}"
    + (string.IsNullOrWhiteSpace(result.StandardError) ? "." : ": " + result.StandardError.Trim()))
{
    public RuntimeBootstrapAction Action { get; } = action;
    public int? ExitStatus { get; } = result.ExitStatus;
    public RuntimeBootstrapOutcome Outcome { get; } = result.Outcome;
    public string StandardOutput { get; } = result.StandardOutput;
    public string StandardError { get; } = result.StandardError;
    public string RawStandardError { get; } = result.RawStandardError;
}

/// <summary>
/// The message is chosen by priority: commitOutcomeUnknown wins over the rollback flags, and
/// rollbackSucceeded is only read when rollbackAttempted is true. The inner exception is the
/// install failure alone, or an AggregateException of both failures when a rollback failure is
/// supplied.
/// </summary>
public sealed class RuntimeEngineInstallException(
    bool rollbackAttempted,
    bool rollbackSucceeded,
    Exception installFailure,
    Exception? rollbackFailure = null,
    bool commitOutcomeUnknown = false) : InvalidOperationException(
        commitOutcomeUnknown
            ? "The connection ended while confirming the engine update, which may already be committed. Refresh the node to verify its version; retry completes any remaining journal cleanup."
            : rollbackAttempted
                ? rollbackSucceeded
                    ? "Runtime Agent installation failed; the previous engine, complete data and prior running state were restored."
                    : "Runtime Agent installation failed and automatic rollback could not restore the previous engine, data and running state."
                : "Runtime Agent installation failed before the engine switch; the active engine was not replaced.",
        rollbackFailure is null ? installFailure : new AggregateException(installFailure, rollbackFailure))
{
    public bool RollbackAttempted { get; } = rollbackAttempted;
    public bool RollbackSucceeded { get; } = rollbackSucceeded;
    public bool CommitOutcomeUnknown { get; } = commitOutcomeUnknown;
}
