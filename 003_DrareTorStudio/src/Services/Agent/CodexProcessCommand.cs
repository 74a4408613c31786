/*
 * Builds the ProcessStartInfo that both the help probe and the launcher start from. It picks the
 * program to run by installation kind, then appends the caller's arguments after that kind's own
 * prefix. Mode gives the matching label that those callers report.
 */
using System.Diagnostics;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// How an installation of each <see cref="CodexCliKind"/> is started: a native executable
/// directly, a command wrapper through <c>cmd.exe</c>, a PowerShell script through PowerShell.
/// </summary>
internal static class CodexProcessCommand
{
    public static ProcessStartInfo For(CodexCliInstallation installation, IEnumerable<string> arguments)
    {
        // UseShellExecute must stay false, because the callers' ArgumentList, stream redirection
        // and Environment entries only take effect without the shell.
        var info = new ProcessStartInfo { UseShellExecute = false };
        switch (installation.Kind)
        {
            case CodexCliKind.NativeExecutable:
                info.FileName = installation.Path;
                break;
            case CodexCliKind.PowerShellScript:
                info.FileName = "powershell.exe";
                info.ArgumentList.Add("-NoProfile");
                info.ArgumentList.Add("-ExecutionPolicy");
                info.ArgumentList.Add("Bypass");
                info.ArgumentList.Add("-File");
                info.ArgumentList.Add(installation.Path);
                break;
            default:
                // On Windows, every other kind runs through cmd.exe, with /c and the path as its
                // first two arguments. Elsewhere the path itself is run, with no prefix.
                info.FileName = OperatingSystem.IsWindows() ? "cmd.exe" : installation.Path;
                if (OperatingSystem.IsWindows())
                {
                    info.ArgumentList.Add("/c");
                    info.ArgumentList.Add(installation.Path);
                }

                break;
        }

        // Caller arguments come after the prefix. A PowerShell script probed with "--help"
        // therefore runs as: -NoProfile -ExecutionPolicy Bypass -File, the path, then --help.
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        return info;
    }

    /// <summary>
    /// Mode has the same three branches as For. The default arm covers every kind other than the
    /// two named ones.
    /// </summary>
    public static string Mode(CodexCliInstallation installation) => installation.Kind switch
    {
        CodexCliKind.NativeExecutable => "direct",
        CodexCliKind.PowerShellScript => "powershell",
        _ => "command wrapper",
    };
}
