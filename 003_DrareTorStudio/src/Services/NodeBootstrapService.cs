/*
 * Runs a remote node through connect, platform detection, prerequisite checks, bundle selection
 * and install, and turns failures inside that sequence into a NodePreparationResult instead of
 * throwing. PrepareAsync probes the node over SSH and checks the probe against the target's
 * configured platform. It then overwrites the target's operating system and architecture from the
 * probe before it picks a bundle. A PhaseReporter records the last phase announced, and
 * PhaseForwarder lets the install step push its own phases into that same reporter, so the catch
 * blocks can tell where a failure happened. ApplyCredentialsAsync stores SSH credentials under the
 * target's credential reference and keeps any management token already saved there.
 */
using System.Net.Sockets;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Prepares a remote machine as a DrareTor Runtime. The work runs in
/// phases with a typed outcome.
/// </summary>
public sealed class NodeBootstrapService : INodeBootstrapService
{
    /// <summary>
    /// Performs every SSH operation this class uses: the host key check, the probe and the install.
    /// </summary>
    private readonly RuntimeSshBootstrapService _bootstrap;
    private readonly IRuntimeSecretStore _secrets;
    /// <summary>
    /// Used only when PrepareAsync gets no explicit bundle path.
    /// </summary>
    private readonly EngineBundleLocator _bundles;

    public NodeBootstrapService(
        RuntimeSshBootstrapService bootstrap,
        IRuntimeSecretStore secrets,
        EngineBundleLocator? bundles = null)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        // A null locator is replaced by a default instance, so the bundle lookup in PrepareAsync
        // never has to check for null.
        _bundles = bundles ?? new EngineBundleLocator();
    }

    /// <summary>
    /// Passes the call straight through. PrepareAsync reports an unpinned host key as a Connecting
    /// failure that asks for the fingerprint to be confirmed, so this is the way to read that key
    /// first.
    /// </summary>
    public Task<RuntimeSshHostKeyInfo> InspectHostKeyAsync(
        RuntimeTargetDefinition target,
        CancellationToken cancellationToken = default)
        => _bootstrap.InspectHostKeyAsync(target, cancellationToken);

    /// <summary>
    /// Connects over SSH, reads the machine and checks what is running.
    /// Changes nothing on the node.
    /// </summary>
    public Task<RemoteNodeProbe> ProbeAsync(
        RuntimeTargetDefinition target,
        CancellationToken cancellationToken = default)
        => _bootstrap.ProbeNodeAsync(target, cancellationToken);

    /// <summary>
    /// Stores an SSH user and password on the target. The password goes
    /// into the protected secret store; only its reference is kept on the
    /// target. Empty password and key fields clear what was there before
    /// for that method.
    /// </summary>
    public async Task ApplyCredentialsAsync(
        RuntimeTargetDefinition target,
        string username,
        string? password,
        string? privateKeyPath,
        string? privateKeyPassphrase,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before anything is changed, so a blank username leaves the target and
        // the store untouched.
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(username);

        // The user is set on the target before the store is read or written, so a failing store
        // call still leaves the new user on the target.
        target.SshUser = username.Trim();
        if (string.IsNullOrWhiteSpace(target.CredentialReference))
        {
            // A reference is created only when none exists, so repeated calls rewrite the same
            // secret entry instead of making new ones.
            target.CredentialReference = _secrets.CreateReference();
        }

        // Keep the management token if one exists.
        var current = await _secrets.ReadAsync(target.CredentialReference, cancellationToken);
        // Apart from the management token, every field is replaced as a whole: a blank argument
        // becomes null and clears the earlier value. The password is checked with IsNullOrEmpty,
        // so a password of "  " is stored as given, while a key path of "  " becomes null.
        var secret = new RuntimeCredentialSecret(
            current?.ManagementToken,
            string.IsNullOrEmpty(password) ? null : password,
            string.IsNullOrWhiteSpace(privateKeyPath) ? null : privateKeyPath,
            string.IsNullOrWhiteSpace(privateKeyPassphrase) ? null : privateKeyPassphrase);
        await _secrets.SaveAsync(target.CredentialReference, secret, cancellationToken);
    }

    /// <summary>
    /// Prepares the node, reporting each phase as it is entered. One
    /// failed step stops the sequence. A <paramref name="bundlePath"/>
    /// overrides the bundle normally looked up for the node's platform.
    /// </summary>
    public async Task<NodePreparationResult> PrepareAsync(
        RuntimeTargetDefinition target,
        IProgress<NodePreparationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? bundlePath = null)
    {
        ArgumentNullException.ThrowIfNull(target);

        // The reporter remembers the last reported phase in Current, which the catch blocks below
        // use as the failing phase.
        var report = new PhaseReporter(progress);
        RemoteNodeProbe? probe = null;
        EngineBundle? bundle = null;
        // This value is the phase this method itself is in. It is set to Installing without a
        // report, and from then on report.Current follows the phases forwarded by the install step
        // instead.
        var currentPhase = RuntimeBootstrapPhase.Connecting;
        try
        {
            // No separate connect step runs: Connecting is announced and the probe that follows
            // does both the connection and the detection.
            report.Report(RuntimeBootstrapPhase.Connecting);

            report.Report(RuntimeBootstrapPhase.DetectingPlatform);
            currentPhase = RuntimeBootstrapPhase.DetectingPlatform;
            try
            {
                // The filter on the catch below lets cancellation and the two host key exceptions
                // through to the outer handlers, which give them their own messages.
                probe = await _bootstrap.ProbeNodeAsync(target, cancellationToken);
            }
            catch (Exception exception) when (exception is not (OperationCanceledException
                or RuntimeSshHostKeyRequiredException or RuntimeSshHostKeyMismatchException))
            {
                // The failure is sorted by its message text. A message containing "answered
                // neither" means the node was reached but its platform was not recognised, so that
                // message is shown under DetectingPlatform. Any other message is reported as
                // Connecting, with a fixed text saying nothing was installed.
                var unreachable = !exception.Message.Contains(
                    "answered neither", StringComparison.Ordinal);
                return NodePreparationResult.Failure(
                    unreachable ? RuntimeBootstrapPhase.Connecting : RuntimeBootstrapPhase.DetectingPlatform,
                    unreachable
                        ? "The node could not be reached over SSH. Nothing was installed."
                        : exception.Message,
                    exception.Message,
                    outcome: RuntimeBootstrapOutcome.TransportFailure);
            }

            if (!probe.Platform.IsSupported)
            {
                return NodePreparationResult.Failure(
                    RuntimeBootstrapPhase.DetectingPlatform,
                    $"The node reports {probe.Platform.OsText} {probe.Platform.Architecture}, " +
                    "which the Alpha deployment does not support. Only win-x64 and linux-x64 can be prepared.",
                    probe: probe,
                    outcome: RuntimeBootstrapOutcome.TransportFailure);
            }

            // An empty identifier skips the comparison, and the failure text below calls this
            // setting Auto. For example, a target set to linux-x64 whose probe reports win-x64
            // stops here before anything is installed.
            var requested = RemotePlatformProbe.RuntimeIdentifierFor(target);
            if (!string.IsNullOrEmpty(requested)
                && !string.Equals(requested, probe.Platform.RuntimeIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return NodePreparationResult.Failure(
                    RuntimeBootstrapPhase.DetectingPlatform,
                    $"This target is configured for {requested} but the node is {probe.Platform.RuntimeIdentifier}. " +
                    "Set the operating system and architecture to Auto, or correct the target.",
                    probe: probe,
                    outcome: RuntimeBootstrapOutcome.TransportFailure);
            }

            // The probe decides the platform.
            target.OperatingSystem = probe.Platform.OperatingSystem == RemoteOperatingSystemKind.Windows
                ? RuntimeTargetOperatingSystem.Windows
                : RuntimeTargetOperatingSystem.Linux;
            // Only the exact text "arm64" gives Arm64, and every other architecture becomes X64.
            // Likewise, every operating system other than Windows becomes Linux. Both values are
            // overwritten on the caller's target object.
            target.Architecture = probe.Platform.Architecture == "arm64"
                ? RuntimeTargetArchitecture.Arm64
                : RuntimeTargetArchitecture.X64;

            report.Report(RuntimeBootstrapPhase.CheckingPrerequisites);
            currentPhase = RuntimeBootstrapPhase.CheckingPrerequisites;
            // All missing tools are named in one message joined by ", ", so the user sees the
            // whole list at once instead of one tool per attempt.
            if (probe.MissingPrerequisites.Count > 0)
            {
                return NodePreparationResult.Failure(
                    RuntimeBootstrapPhase.CheckingPrerequisites,
                    "The node is missing required tools: " + string.Join(", ", probe.MissingPrerequisites) + ".",
                    probe: probe,
                    outcome: RuntimeBootstrapOutcome.TransportFailure);
            }

            if (!probe.IsElevated)
            {
                return NodePreparationResult.Failure(
                    RuntimeBootstrapPhase.CheckingPrerequisites,
                    "The SSH account cannot install a service on this node. Use an administrative account.",
                    probe: probe,
                    outcome: RuntimeBootstrapOutcome.TransportFailure);
            }

            report.Report(RuntimeBootstrapPhase.SelectingBundle);
            currentPhase = RuntimeBootstrapPhase.SelectingBundle;
            // An explicit path is only checked for existence. The resulting bundle is stamped with
            // the probed runtime identifier, and its name is the file name without extension.
            if (!string.IsNullOrEmpty(bundlePath))
            {
                if (!File.Exists(bundlePath))
                {
                    return NodePreparationResult.Failure(
                        RuntimeBootstrapPhase.SelectingBundle,
                        "The chosen Runtime package does not exist: " + bundlePath,
                        probe: probe,
                        outcome: RuntimeBootstrapOutcome.TransportFailure);
                }

                var info = new FileInfo(bundlePath);
                bundle = new EngineBundle(
                    info.FullName,
                    Path.GetFileNameWithoutExtension(info.Name),
                    probe.Platform.RuntimeIdentifier,
                    info.Length);
            }
            else
            {
                // The locator's own message is shown as the failure text when no bundle fits the
                // platform.
                var selection = _bundles.Select(probe.Platform.RuntimeIdentifier);
                if (!selection.Found || selection.Bundle is null)
                {
                    return NodePreparationResult.Failure(
                        RuntimeBootstrapPhase.SelectingBundle,
                        selection.Message,
                        probe: probe,
                        outcome: RuntimeBootstrapOutcome.TransportFailure);
                }

                bundle = selection.Bundle;
            }

            // Installing is not reported here. The install call announces its own phases through
            // the PhaseForwarder, which also updates report.Current.
            currentPhase = RuntimeBootstrapPhase.Installing;
            var install = await _bootstrap.InstallOrUpdateEngineAsync(
                target,
                bundle.Path,
                null,
                cancellationToken,
                new PhaseForwarder(report));

            return NodePreparationResult.Ok(probe, bundle, install);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This branch only runs when the caller's token asked for cancellation. An
            // OperationCanceledException raised for any other reason falls through to the general
            // handler at the end.
            return NodePreparationResult.Failure(
                currentPhase,
                "The preparation was cancelled.",
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
        catch (RuntimeSshHostKeyRequiredException exception)
        {
            // A host key exception is always reported as a Connecting failure, whichever step
            // raised it.
            return NodePreparationResult.Failure(
                RuntimeBootstrapPhase.Connecting,
                "The SSH host key of this node is not pinned yet. Test the connection and confirm the fingerprint first.",
                exception.Message,
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
        catch (RuntimeSshHostKeyMismatchException exception)
        {
            return NodePreparationResult.Failure(
                RuntimeBootstrapPhase.Connecting,
                "The SSH host key does not match the pinned fingerprint. Nothing was installed.",
                exception.Message,
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
        catch (RuntimeEngineInstallException exception)
        {
            // If the install already reported Completed and then threw, the failure is shown under
            // Installing, so a failed run never appears as Completed.
            var phase = report.Current == RuntimeBootstrapPhase.Completed
                ? RuntimeBootstrapPhase.Installing
                : report.Current;
            return NodePreparationResult.Failure(
                phase,
                exception.Message,
                exception.InnerException?.Message ?? exception.Message,
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
        catch (RuntimeSshCommandException exception)
        {
            // The failed step decides the phase. Steps that PhaseFor does not map keep the phase
            // this method was in.
            var phase = PhaseFor(exception.Action, currentPhase);
            // Missing output gives null entries, which the Where call below drops. A missing exit
            // status is printed as "unknown".
            var detail = new[]
            {
                $"Phase: {phase}",
                $"Step: {exception.Action}",
                $"Exit code: {exception.ExitStatus?.ToString() ?? "unknown"}",
                $"Outcome: {exception.Outcome}",
                string.IsNullOrWhiteSpace(exception.StandardOutput) ? null : "stdout: " + exception.StandardOutput.Trim(),
                string.IsNullOrWhiteSpace(exception.StandardError) ? null : "stderr: " + exception.StandardError.Trim(),
            };
            // This is the only failure that passes the exception's own outcome and raw output
            // through. Every other branch reports TransportFailure.
            return NodePreparationResult.Failure(
                phase,
                DescribeRefusal(exception),
                string.Join(Environment.NewLine, detail.Where(line => line is not null)),
                probe: probe,
                bundle: bundle,
                outcome: exception.Outcome,
                failedAction: exception.Action,
                exitStatus: exception.ExitStatus,
                standardOutput: exception.StandardOutput,
                standardError: exception.StandardError,
                rawStandardError: exception.RawStandardError);
        }
        catch (Exception exception) when (exception is TimeoutException or SocketException)
        {
            // Timeouts and socket errors are reported under the last phase announced, which can be
            // one forwarded by the install step.
            return NodePreparationResult.Failure(
                report.Current,
                $"The node stopped answering during {report.Current}. Nothing was left half-installed by this step.",
                exception.Message,
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
        catch (Exception exception)
        {
            // Anything else is reported with its message as the summary and the full exception
            // text, including the stack trace, as the detail.
            return NodePreparationResult.Failure(
                report.Current,
                exception.Message,
                exception.ToString(),
                probe: probe,
                bundle: bundle,
                outcome: RuntimeBootstrapOutcome.TransportFailure);
        }
    }

    /// <summary>
    /// Maps an install step to the phase it is shown in.
    /// </summary>
    public static RuntimeBootstrapPhase PhaseFor(RuntimeBootstrapAction action, RuntimeBootstrapPhase fallback)
    {
        // Steps are grouped by the phase the user sees. CommitEngine counts as Completed, and any
        // step not listed keeps the fallback phase given by the caller.
        return action switch
        {
            RuntimeBootstrapAction.EnsureNoLegacyRuntime
                or RuntimeBootstrapAction.EnsurePrerequisites => RuntimeBootstrapPhase.CheckingPrerequisites,
            RuntimeBootstrapAction.PrepareStagingDirectory
                or RuntimeBootstrapAction.RecoverInterruptedSwitch => RuntimeBootstrapPhase.PreparingStagingDirectory,
            RuntimeBootstrapAction.ExtractPackage
                or RuntimeBootstrapAction.MakeExecutables
                or RuntimeBootstrapAction.SecureManagementToken
                or RuntimeBootstrapAction.RemoveManagementTokenUpload
                or RuntimeBootstrapAction.StopServiceIfPresent
                or RuntimeBootstrapAction.PromoteEngine
                or RuntimeBootstrapAction.RollbackEngine => RuntimeBootstrapPhase.Installing,
            RuntimeBootstrapAction.RegisterService => RuntimeBootstrapPhase.RegisteringService,
            RuntimeBootstrapAction.StartService
                or RuntimeBootstrapAction.StartServiceIfPresent
                or RuntimeBootstrapAction.RestartService => RuntimeBootstrapPhase.Starting,
            RuntimeBootstrapAction.VerifyServiceRunning => RuntimeBootstrapPhase.VerifyingAgent,
            RuntimeBootstrapAction.CommitEngine => RuntimeBootstrapPhase.Completed,
            _ => fallback,
        };
    }

    /// <summary>
    /// Builds the user-facing text for a refused step from its outcome. When standard error has a
    /// reason line, the reason is added to the text; without one, the sentence is still complete.
    /// </summary>
    private static string DescribeRefusal(RuntimeSshCommandException exception)
    {
        var detail = DetailOf(exception.StandardError);
        return exception.Outcome switch
        {
            RuntimeBootstrapOutcome.LegacyRuntimePresent =>
                "This node already has an older DrareTor Runtime installed"
                + (detail is { Length: > 0 } ? " (" + detail + ")" : string.Empty)
                + ". Nothing was changed. Remove the legacy installation explicitly "
                + "(deploy/uninstall_runtime_service.ps1 on Windows, "
                + "deploy/uninstall_runtime_systemd.sh on Linux) and retry.",
            RuntimeBootstrapOutcome.CheckFailed =>
                "The previous DrareTor installation on this node could not be checked"
                + (detail is { Length: > 0 } ? ": " + detail : string.Empty)
                + ". Nothing was changed.",
            RuntimeBootstrapOutcome.StagingAccessDenied =>
                "The node refused to create or secure the Runtime installation directory"
                + (detail is { Length: > 0 } ? ": " + detail : string.Empty)
                + ". The installation account needs write access to the installation directory.",
            RuntimeBootstrapOutcome.StagingCleanupFailed =>
                "The leftovers of an earlier unfinished installation could not be removed"
                + (detail is { Length: > 0 } ? ": " + detail : string.Empty)
                + ". Nothing was changed; the installation can be retried after the files are released.",
            RuntimeBootstrapOutcome.StagingPrepareFailed =>
                "The Runtime installation directory could not be prepared"
                + (detail is { Length: > 0 } ? ": " + detail : string.Empty) + ".",
            RuntimeBootstrapOutcome.TransportFailure =>
                $"The node stopped answering during '{exception.Action}'. Nothing was changed by this step.",
            _ => $"The node refused the '{exception.Action}' step of the installation."
                + (detail is { Length: > 0 } ? " " + detail : string.Empty),
        };
    }

    /// <summary>
    /// Only the first non-blank line is looked at, because the loop returns on its first pass. For
    /// "error: access denied\nmore", the result is "access denied". A line without a colon, or one
    /// ending in a colon such as "Error:", is returned whole.
    /// </summary>
    private static string? DetailOf(string? standardError)
    {
        if (string.IsNullOrWhiteSpace(standardError))
        {
            return null;
        }

        // The text after the first colon of the first line is the reason.
        foreach (var line in standardError.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator >= 0 && separator + 1 < line.Length)
            {
                return line[(separator + 1)..].Trim();
            }

            return line;
        }

        return null;
    }

    /// <summary>
    /// Holds the current phase for one PrepareAsync call and sends each change to the optional
    /// progress sink.
    /// </summary>
    private sealed class PhaseReporter
    {
        private readonly IProgress<NodePreparationProgress>? _progress;

        public PhaseReporter(IProgress<NodePreparationProgress>? progress)
        {
            _progress = progress;
        }

        /// <summary>
        /// Starts at Connecting, so a failure before any report still names a phase.
        /// </summary>
        public RuntimeBootstrapPhase Current { get; private set; } = RuntimeBootstrapPhase.Connecting;

        public void Report(RuntimeBootstrapPhase phase)
        {
            // Current is updated even when no progress sink was given, because the catch blocks
            // depend on it.
            Current = phase;
            _progress?.Report(new NodePreparationProgress(
                phase,
                NodePreparationProgress.Describe(phase)));
        }
    }

    /// <summary>
    /// Turns the install step's bare phase reports into calls on the shared reporter, so its phases
    /// reach both the progress sink and Current.
    /// </summary>
    private sealed class PhaseForwarder : IProgress<RuntimeBootstrapPhase>
    {
        private readonly PhaseReporter _reporter;

        public PhaseForwarder(PhaseReporter reporter)
        {
            _reporter = reporter;
        }

        /// <summary>
        /// The call goes straight to the reporter, so Current is already updated when the install
        /// step returns or throws.
        /// </summary>
        public void Report(RuntimeBootstrapPhase value) => _reporter.Report(value);
    }
}
