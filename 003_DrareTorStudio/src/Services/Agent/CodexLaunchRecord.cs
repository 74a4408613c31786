using System;
using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent;

/// <summary>What is needed to start a client: one place for the CLI and how it is run.</summary>
public sealed record CodexLaunchRequest(
    CodexCliInstallation Installation,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> Environment);

/// <summary>
/// What the process that was started actually did — what was run and where,
/// independent of whether Studio could manage it afterwards.
/// </summary>
public sealed record CodexLaunchOutcome(
    bool Started,
    int ProcessId,
    string Executable,
    string Arguments,
    string? WorkingDirectory,
    string Mode,
    int? ExitCode,
    string? Error)
{
    /// <summary>
    /// One line of what was attempted and what it produced, for the agent's
    /// transcript.
    /// </summary>
    public string Describe() =>
        $"executable={Executable} | arguments={Arguments} | " +
        $"workingDirectory={WorkingDirectory ?? "(none)"} | " +
        $"mode={Mode} | exit={ExitCode?.ToString() ?? "still running"}";

    public static CodexLaunchOutcome Refused(
        string executable, string arguments, string? workingDirectory, string mode, string error) =>
        new(Started: false, 0, executable, arguments, workingDirectory, mode, ExitCode: null, error);
}

/// <summary>
/// What happened when asking a CLI for its own help.
///
/// A failed run is kept apart from output that simply lists nothing, so that
/// "could not ask" is not mistaken for "missing feature".
/// </summary>
public sealed record CodexHelpOutcome(bool Success, string Output, string? Error);
