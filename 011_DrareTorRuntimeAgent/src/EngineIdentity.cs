using System.Runtime.InteropServices;
using System.Text.Json;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// The identity of the host platform and of the running engine, detected at start-up from
/// the engine release manifest or, where none can be read, from the running process.
/// </summary>
public sealed record EngineIdentity(
    string OperatingSystem,
    string Architecture,
    string RuntimeIdentifier,
    string? EngineReleaseId,
    bool SelfContained)
{
    /// <summary>The identity of the running host and engine, captured once at start-up.</summary>
    public static EngineIdentity Current { get; } = Detect();

    private static EngineIdentity Detect()
    {
        ManifestIdentity? manifest = ReadManifest();
        string architecture = manifest?.Architecture ?? RuntimeInformation.ProcessArchitecture.ToString();
        string normalizedArchitecture = architecture.ToLowerInvariant() switch
        {
            "x64" or "amd64" or "x86_64" => "x64",
            "arm64" or "aarch64" => "arm64",
            var other => other,
        };

        string? runtimeIdentifier = manifest?.RuntimeIdentifier;
        if (string.IsNullOrWhiteSpace(runtimeIdentifier))
            runtimeIdentifier = (System.OperatingSystem.IsWindows() ? "win" :
                System.OperatingSystem.IsLinux() ? "linux" : "unknown") + "-" + normalizedArchitecture;

        return new EngineIdentity(
            System.OperatingSystem.IsWindows() ? "Windows" :
                System.OperatingSystem.IsLinux() ? "Linux" : "Unknown",
            normalizedArchitecture,
            runtimeIdentifier,
            manifest?.ReleaseId,
            manifest?.SelfContained ?? true);
    }

    private static ManifestIdentity? ReadManifest()
    {
        foreach (string candidate in ManifestCandidates())
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                return JsonSerializer.Deserialize<ManifestIdentity>(
                    File.ReadAllText(candidate), JsonSerializerOptions.Web);
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or UnauthorizedAccessException)
            {
                // A damaged or locked manifest falls back to the detected identity rather
                // than preventing the engine from reporting whether it is running.
            }
        }

        return null;
    }

    private static IEnumerable<string> ManifestCandidates()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        for (int level = 0; level < 3 && directory is not null; level++)
        {
            yield return Path.Combine(directory.FullName, "engine-release.json");
            directory = directory.Parent;
        }
    }

    private sealed record ManifestIdentity(
        string ReleaseId,
        string RuntimeIdentifier,
        string Architecture,
        bool SelfContained);
}
