using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Starts a Codex client that connects to an agent Studio is hosting, so the
/// thread can be watched and steered from the conversation panel.
///
/// Everything that can go wrong here is an answer rather than an exception,
/// because the caller is the Start button: a missing CLI or an unwritable
/// project directory has to come back as words the user can act on. The same
/// goes for a CLI that does not answer --help: that is a warning alongside a
/// successful start, not a reason to refuse it.
/// </summary>
public sealed class CodexLaunchService
{
    public const string InstanceVariable = "DRARETOR_AGENT_INSTANCE";

    private const string NoDaemonFlag = "--no-daemon";

    private readonly CodexCliLocator _locator;
    private readonly ICodexProcessLauncher _launcher;
    private readonly ICodexHelpProbe _probe;
    private readonly Dictionary<string, CodexCliCapabilities> _capabilities = new(StringComparer.OrdinalIgnoreCase);

    public CodexLaunchService(
        CodexCliLocator? locator = null,
        ICodexProcessLauncher? launcher = null,
        ICodexHelpProbe? probe = null)
    {
        _locator = locator ?? new CodexCliLocator(null, null, null, null);
        _launcher = launcher ?? new ProcessCodexLauncher();
        _probe = probe ?? new ProcessCodexHelpProbe();
    }

    /// <summary>
    /// Where a Codex client would be found right now, or null if there is none.
    /// </summary>
    public CodexCliInstallation? Locate() => _locator.Locate();

    /// <summary>
    /// What the installation at <paramref name="installation"/> can do. Probed
    /// once and remembered: help text does not change while Studio is open, and
    /// running the CLI for every launch costs seconds the user is waiting on.
    /// </summary>
    public CodexCliCapabilities Capabilities(CodexCliInstallation installation)
    {
        ArgumentNullException.ThrowIfNull(installation);

        if (_capabilities.TryGetValue(installation.Path, out var cached))
        {
            return cached;
        }

        var outcome = _probe.Probe(installation);

        // A failed help run answers every capability question with "not
        // supported". The absence would then be indistinguishable from the
        // feature actually missing, so the failure is kept beside them.
        var capabilities = new CodexCliCapabilities(
            SupportsNoDaemon: outcome.Success && ListsFlag(outcome.Output, NoDaemonFlag),
            ProbeError: outcome.Success ? null : outcome.Error);

        _capabilities[installation.Path] = capabilities;
        return capabilities;
    }

    /// <summary>
    /// Starts a client against the Studio relay created for
    /// <paramref name="instanceId"/>.
    /// </summary>
    /// <param name="instanceId">Passed to the client as draretor-mcp's instance selector.</param>
    /// <param name="projectPathOrDirectory">
    /// Just the directory is used: the client runs there, and its agent then
    /// opens whatever single project sits in it via the same ambiguity rule
    /// every other consumer follows. Passing the .msproj path itself would
    /// point the client at an exact project, which the rule rejects.
    /// </param>
    public CodexLaunchResult Launch(string? instanceId, string? projectPathOrDirectory)
    {
        var installation = Locate();
        if (installation is null)
        {
            return CodexLaunchResult.Failed(
                CodexLaunchStatus.CliNotFound,
                installation: null,
                flags: Array.Empty<string>(),
                workingDirectory: null,
                plan: string.Empty,
                exitCode: null,
                error: null);
        }

        var capabilities = Capabilities(installation);
        var flags = new List<string>();
        if (capabilities.SupportsNoDaemon)
        {
            // A dedicated daemon per session, rather than one shared
            // app-server that routes every client to some thread: a thread
            // that is already being driven cannot also be opened by name from
            // another client, so sharing a daemon would defeat the link.
            flags.Add(NoDaemonFlag);
        }

        var warning = capabilities.ProbeError is { Length: > 0 } probeError
            ? "The installed CLI did not answer --help (" + probeError + "); it was started without optional flags."
            : null;

        // Resolved rather than passed through, because the client's working
        // directory is their working directory: handing it a path to the
        // .msproj itself would fail when spawning with "directory name is
        // invalid", a Win32 error the user cannot act on.
        var directory = ResolveProjectDirectory(projectPathOrDirectory);
        if (directory is null)
        {
            return CodexLaunchResult.Failed(
                CodexLaunchStatus.ProjectDirectoryMissing,
                installation,
                flags,
                workingDirectory: null,
                plan: string.Empty,
                exitCode: null,
                error:
                    "The directory of the open project could not be determined, " +
                    "and starting a client anywhere else would put it in the wrong place.",
                warning);
        }

        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (CodexCommandLine.IsSafeToken(instanceId))
        {
            environment[InstanceVariable] = instanceId!;
        }

        var request = new CodexLaunchRequest(
            Installation: installation,
            Arguments: flags,
            WorkingDirectory: directory,
            Environment: environment);

        var outcome = _launcher.Start(request);

        if (!outcome.Started)
        {
            return CodexLaunchResult.Failed(
                CodexLaunchStatus.LaunchFailed,
                installation,
                flags,
                outcome.WorkingDirectory,
                outcome.Describe(),
                outcome.ExitCode,
                outcome.Error,
                warning);
        }

        return new CodexLaunchResult(
            CodexLaunchStatus.Launched,
            installation,
            flags,
            outcome.WorkingDirectory,
            outcome.Describe(),
            outcome.ProcessId,
            ExitCode: null,
            Error: null,
            warning);
    }

    /// <summary>
    /// The directory a client launched for <paramref name="projectPathOrDirectory"/>
    /// should run in: the directory itself, or the folder holding the .msproj
    /// file. Null when the path names neither.
    /// </summary>
    public static string? ResolveProjectDirectory(string? projectPathOrDirectory)
    {
        if (string.IsNullOrWhiteSpace(projectPathOrDirectory))
        {
            return null;
        }

        if (Directory.Exists(projectPathOrDirectory))
        {
            return projectPathOrDirectory;
        }

        // The whole string is offered as a directory before being treated as
        // a file: a directory name can carry an extension, and a bare file
        // name has no folder to give back.
        var containing = Path.GetDirectoryName(projectPathOrDirectory);
        return string.IsNullOrWhiteSpace(containing) || !Directory.Exists(containing)
            ? null
            : containing;
    }

    /// <summary>True when <paramref name="processId"/> is still running.</summary>
    public static bool IsClientRunning(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // No such process (the argument), one that cannot be inspected
            // from here (the others). Either way it is not a client we can
            // attach to.
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="help"/> declares <paramref name="flag"/> as an
    /// option. A substring match would also hit longer names that share the
    /// prefix, and the prose around an option mentions it without being one.
    /// </summary>
    private static bool ListsFlag(string help, string flag)
    {
        var start = help.IndexOf(flag, StringComparison.Ordinal);
        while (start >= 0)
        {
            var end = start + flag.Length;
            var endsOption = end >= help.Length || !IsFlagCharacter(help[end]);
            var startsOption = start == 0 || !IsFlagCharacter(help[start - 1]);
            if (endsOption && startsOption)
            {
                return true;
            }

            start = help.IndexOf(flag, start + 1, StringComparison.Ordinal);
        }

        return false;
    }

    private static bool IsFlagCharacter(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '_';
}
