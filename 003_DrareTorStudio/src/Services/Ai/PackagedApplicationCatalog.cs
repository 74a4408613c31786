/*
 * Lists Start-menu applications by running PowerShell's Get-StartApps once, lazily, and then finds
 * and starts them by identity. The first read of Applications runs the list function, which is
 * ListStartApps unless the constructor was given another. ListStartApps starts a hidden
 * powershell.exe, waits up to fifteen seconds and hands the JSON it prints to Parse. Every failure
 * along that path yields an empty list rather than an exception. FindByPrefix searches that cached
 * list, and Start passes an identity to the launcher and turns the launcher's tuple into an action
 * result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace DrareTor.Studio.Services.Ai;

/// <summary>
/// The applications the user's Start menu knows by an application identity
/// (AppUserModelId), which is how a packaged or Electron application is found and
/// started when it has no fixed path.
/// </summary>
public sealed class PackagedApplicationCatalog
{
    /// <summary>
    /// Limit on how long the PowerShell listing may run; past it the process tree is killed and the
    /// catalog is empty.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(15);

    private readonly IPackagedApplicationLauncher _launcher;
    /// <summary>
    /// Lazy, so constructing the catalog starts no process; the list is computed on first access
    /// and then reused, so applications installed later are not seen by this instance.
    /// </summary>
    private readonly Lazy<IReadOnlyList<PackagedApplication>> _applications;

    public PackagedApplicationCatalog(
        IPackagedApplicationLauncher? launcher = null,
        Func<IReadOnlyList<PackagedApplication>>? list = null)
    {
        // Both parameters can be substituted; null falls back to the shell launcher and to
        // Get-StartApps.
        _launcher = launcher ?? new ShellApplicationLauncher();
        _applications = new Lazy<IReadOnlyList<PackagedApplication>>(list ?? ListStartApps);
    }

    /// <summary>Every application found, read once per catalog.</summary>
    public IReadOnlyList<PackagedApplication> Applications => _applications.Value;

    /// <summary>
    /// The first application whose identity or display name begins with one of
    /// <paramref name="prefixes"/>, tried in order; null when none does.
    /// </summary>
    public PackagedApplication? FindByPrefix(params string[] prefixes)
    {
        // Prefixes are tried in the order given and each one scans the whole list, so an earlier
        // prefix wins over a later one. Example: FindByPrefix("A", "B") over applications [B1, A1]
        // returns A1. Blank prefixes are skipped because every string starts with the empty
        // string.
        foreach (var prefix in prefixes.Where(prefix => !string.IsNullOrWhiteSpace(prefix)))
        {
            var match = Applications.FirstOrDefault(application =>
                application.AppUserModelId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || application.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>Starts the application with that identity.</summary>
    public ExternalAiClientActionResult Start(string appUserModelId, string? arguments = null)
    {
        // The launcher reports failure as a tuple rather than throwing; the HRESULT is shown as
        // eight hex digits, e.g. -1 becomes 0xFFFFFFFF.
        var (succeeded, hResult, message) = _launcher.Activate(appUserModelId, arguments);
        return succeeded
            ? ExternalAiClientActionResult.Done("The application was started.", appUserModelId)
            : ExternalAiClientActionResult.Failed(
                $"The application was not started: {message} (0x{hResult:X8}).", appUserModelId);
    }

    /// <summary>The Start menu's applications, as <c>Get-StartApps</c> lists them.</summary>
    private static IReadOnlyList<PackagedApplication> ListStartApps()
    {
        // Get-StartApps exists only on Windows; elsewhere the catalog is simply empty.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<PackagedApplication>();
        }

        try
        {
            var info = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            // ArgumentList passes each item as its own argument, so the script after -Command
            // reaches PowerShell as one argument with no hand-written quoting. Select-Object keeps
            // only Name and AppID, the two fields Parse reads.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", "Get-StartApps | Select-Object Name, AppID | ConvertTo-Json -Compress" })
            {
                info.ArgumentList.Add(argument);
            }

            using var process = Process.Start(info);
            if (process is null)
            {
                return Array.Empty<PackagedApplication>();
            }

            // Reading standard output starts before the wait, because a process that fills its
            // output pipe would otherwise block on writing while this waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(ListTimeout))
            {
                // Kills PowerShell together with any children it started, so nothing keeps running
                // after the timeout.
                process.Kill(entireProcessTree: true);
                return Array.Empty<PackagedApplication>();
            }

            // The process has exited, so the read task completes once the pipe drains.
            return Parse(output.GetAwaiter().GetResult());
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Failure to start PowerShell or to read from it counts as no applications, not as an
            // error.
            return Array.Empty<PackagedApplication>();
        }
    }

    /// <summary>Reads <c>ConvertTo-Json</c> output: one object, or an array of them.</summary>
    internal static IReadOnlyList<PackagedApplication> Parse(string json)
    {
        // Empty output means an empty list.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<PackagedApplication>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // ConvertTo-Json writes a bare object instead of a one-element array when there is a
            // single result, so both shapes are accepted.
            var items = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().ToArray()
                : [document.RootElement];
            // Items without a string AppID are dropped, and a missing or non-string Name falls
            // back to the AppID, so every display name has text. Example: {"AppID":"x"} yields an
            // application named x.
            return items
                .Where(item => item.ValueKind == JsonValueKind.Object
                               && item.TryGetProperty("AppID", out var id) && id.ValueKind == JsonValueKind.String)
                .Select(item => new PackagedApplication(
                    item.GetProperty("AppID").GetString()!,
                    item.TryGetProperty("Name", out var name) && name.ValueKind == JsonValueKind.String
                        ? name.GetString()!
                        : item.GetProperty("AppID").GetString()!))
                .ToArray();
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty list, like every other failure in this class.
            return Array.Empty<PackagedApplication>();
        }
    }
}
