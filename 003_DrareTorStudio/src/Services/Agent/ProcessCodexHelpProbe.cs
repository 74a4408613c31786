/*
 * Runs the installation with --help, hidden and with both output streams redirected, and turns the
 * result into a CodexHelpOutcome. It counts as success only with exit code 0 within Timeout. The
 * text is standard output followed by standard error. A start or I/O failure is reported through
 * its message instead of thrown.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Runs <c>codex --help</c> without a window and reads what it prints, giving up after
/// <see cref="Timeout"/>.
/// </summary>
public sealed class ProcessCodexHelpProbe : ICodexHelpProbe
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public CodexHelpOutcome Probe(CodexCliInstallation installation)
    {
        ArgumentNullException.ThrowIfNull(installation);

        var info = CodexProcessCommand.For(installation, ["--help"]);
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                return new CodexHelpOutcome(false, string.Empty, "The system did not start the process.");
            }

            // Both streams start draining before the wait. Otherwise a child that fills one pipe
            // buffer would block, and WaitForExit would run into the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Timeout))
            {
                // The whole tree is killed because cmd.exe or powershell.exe may be wrapping the
                // real CLI. Any partial output is dropped and the text comes back empty.
                process.Kill(entireProcessTree: true);
                return new CodexHelpOutcome(false, string.Empty, $"no answer within {Timeout.TotalSeconds:0} s");
            }

            // The text is kept on a nonzero exit too, so a caller can still show what the CLI
            // printed.
            var text = output.GetAwaiter().GetResult() + error.GetAwaiter().GetResult();
            return process.ExitCode == 0
                ? new CodexHelpOutcome(true, text, null)
                : new CodexHelpOutcome(false, text, $"exit code {process.ExitCode}");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Only these three exception types become a failed outcome; any other exception
            // propagates to the caller.
            return new CodexHelpOutcome(false, string.Empty, exception.Message);
        }
    }
}
