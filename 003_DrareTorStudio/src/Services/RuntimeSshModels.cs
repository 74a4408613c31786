/*
 * Carries settings, host-key details, progress reports and results for SSH runtime transfers.
 * Options check their own timeout ranges, and progress computes a bounded percentage tagged with a
 * transfer phase.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DrareTor.Studio.Services;

public sealed record RuntimeSshServiceOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan OperationTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Returns the same instance so it can be chained, and throws for whichever timeout is out of
    /// range, checking the connect timeout first.
    /// </summary>
    internal RuntimeSshServiceOptions Validate()
    {
        // Both bounds are inclusive, so exactly 1 second or 5 minutes passes.
        if (ConnectTimeout < TimeSpan.FromSeconds(1) || ConnectTimeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(ConnectTimeout));
        if (OperationTimeout < TimeSpan.FromSeconds(1) || OperationTimeout > TimeSpan.FromHours(1))
            throw new ArgumentOutOfRangeException(nameof(OperationTimeout));
        return this;
    }
}

public sealed record RuntimeSshHostKeyInfo(
    string Algorithm,
    string Sha256Fingerprint,
    int KeyLength);

public enum RuntimeSshTransferPhase
{
    Transfer,
    VerifyHash,
    PrepareInstaller,
    ActivateInstaller,
    Complete
}

public sealed record RuntimeSshTransferProgress(
    long BytesTransferred,
    long TotalBytes,
    RuntimeSshTransferPhase Phase = RuntimeSshTransferPhase.Transfer)
{
    /// <summary>
    /// For example, 50 of 200 bytes gives 25. A zero or negative total reports 100, and overshoot
    /// clamps to 100.
    /// </summary>
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(BytesTransferred * 100.0 / TotalBytes, 0, 100)
        : 100;
}

public sealed record RuntimeSshUploadResult(
    string RemotePath,
    long BytesTransferred,
    RuntimeSshHostKeyInfo HostKey);

public sealed record RuntimeManagementTokenUploadResult(
    string RemotePath,
    RuntimeSshHostKeyInfo HostKey);
