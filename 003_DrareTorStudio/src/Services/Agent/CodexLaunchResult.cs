/*
 * Reports the outcome of a launch request as a value instead of an exception, carrying a status
 * plus whatever was gathered before stopping.
 */
using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// What came of asking for a client to be started, without throwing.
/// </summary>
public sealed record CodexLaunchResult(
    CodexLaunchStatus Status,
    CodexCliInstallation? Installation,
    IReadOnlyList<string> Flags,
    string? WorkingDirectory,
    string Plan,
    int ProcessId,
    int? ExitCode,
    string? Error,
    string? Warning)
{
    /// <summary>
    /// Derived only from Status, so ProcessId or ExitCode never mark a result as started.
    /// </summary>
    public bool Started => Status == CodexLaunchStatus.Launched;

    /// <summary>
    /// ProcessId is always 0 here, because no process exists to report.
    /// </summary>
    public static CodexLaunchResult Failed(
        CodexLaunchStatus status,
        CodexCliInstallation? installation,
        IReadOnlyList<string> flags,
        string? workingDirectory,
        string plan,
        int? exitCode,
        string? error,
        string? warning = null) =>
        new(status, installation, flags, workingDirectory, plan, ProcessId: 0, exitCode, error, warning);
}
