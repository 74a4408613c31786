using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Studio.Services;

public sealed record VerifiedStudioInstaller(StudioUpdateManifest Manifest, string Path)
{
    public string SettingsBackupPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(Path)!, "settings-before-next-update.json");
}

public sealed record StudioUpdateLaunch(string PlanPath, string ScriptPath, bool HasRollback)
{
    public Process Start()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = System.IO.Path.GetDirectoryName(PlanPath)!
        };
        foreach (var argument in new[]
        {
            "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-File", ScriptPath, "-PlanPath", PlanPath
        })
            startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo)
               ?? throw new InvalidOperationException("Windows could not start the update handoff.");
    }
}
