/*
 * Builds the start info from the installation and the request's arguments. It runs in the
 * request's working directory, with the request's variables layered over the environment Studio's
 * process passes on. Codex is then started without waiting for it to finish. The outcome records
 * executable, joined arguments, directory and mode, and an exit code if the process had already
 * ended.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Starts Codex as a process of its own in the project folder, in a console of its own,
/// with the variables the request names added to Studio's environment.
/// </summary>
public sealed class ProcessCodexLauncher : ICodexProcessLauncher
{
    public CodexLaunchOutcome Start(CodexLaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var info = CodexProcessCommand.For(request.Installation, request.Arguments);
        info.WorkingDirectory = request.WorkingDirectory;
        // Left false, unlike in the help probe, so a console client gets a visible console rather
        // than running hidden.
        info.CreateNoWindow = false;
        foreach (var (name, value) in request.Environment)
        {
            // The indexer overwrites a variable that is already inherited, so the request's value
            // wins over Studio's for the same name.
            info.Environment[name] = value;
        }

        var executable = info.FileName;
        // Joined with single spaces for reporting only: an argument containing spaces reads
        // afterwards as several.
        var arguments = string.Join(' ', info.ArgumentList);
        var mode = CodexProcessCommand.Mode(request.Installation);
        try
        {
            var process = Process.Start(info);
            if (process is null)
            {
                return CodexLaunchOutcome.Refused(executable, arguments, request.WorkingDirectory, mode,
                    "The system did not start the process.");
            }

            // Disposing releases only this object's handle; the started Codex process keeps
            // running.
            using (process)
            {
                // HasExited is checked once, right after start. A process already gone is reported
                // as not started, with its exit code. One that ends a moment later still counts as
                // Started.
                int? exitCode = process.HasExited ? process.ExitCode : null;
                return new CodexLaunchOutcome(
                    Started: exitCode is null,
                    process.Id,
                    executable,
                    arguments,
                    request.WorkingDirectory,
                    mode,
                    exitCode,
                    exitCode is null ? null : $"Codex ended at once with exit code {exitCode}.");
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Start failures, such as a missing executable, are returned as a Refused outcome
            // carrying the same command details.
            return CodexLaunchOutcome.Refused(executable, arguments, request.WorkingDirectory, mode, exception.Message);
        }
    }
}
