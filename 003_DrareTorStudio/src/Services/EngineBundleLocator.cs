/*
 * Finds engine bundle zip archives under a list of root directories and picks one for a given
 * runtime identifier. The root list comes either from the caller or from DefaultRoots. Discover
 * rescans the disk and recursively reads every zip, keeping those whose embedded
 * engine-release.json names both a release id and a runtime identifier. Select filters that result
 * by runtime and prefers an exact release match, otherwise the first entry in Discover's order.
 * Each Select call rescans the disk, so nothing is cached between calls.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace DrareTor.Studio.Services;

public sealed record EngineBundle(string Path, string ReleaseId, string RuntimeIdentifier, long SizeBytes)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

public sealed record EngineBundleSelection(
    bool Found,
    string RuntimeIdentifier,
    EngineBundle? Bundle,
    IReadOnlyList<EngineBundle> Candidates,
    string Message)
{
    public static EngineBundleSelection Missing(string runtimeIdentifier)
        => new(false, runtimeIdentifier, null, [], $"Runtime bundle for {runtimeIdentifier} is not available locally.");
}

public sealed class EngineBundleLocator
{
    public const string EnvironmentVariable = "DRARETOR_ENGINE_BUNDLES";
    /// <summary>
    /// Web defaults plus case-insensitive matching let manifest keys such as "releaseId" or
    /// "ReleaseID" bind to the identity record.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly IReadOnlyList<string> _roots;

    /// <summary>
    /// Only a null argument falls back to DefaultRoots; an empty sequence yields a locator with no
    /// roots. Blank entries are dropped either way.
    /// </summary>
    public EngineBundleLocator(IEnumerable<string>? roots = null)
        => _roots = (roots ?? DefaultRoots()).Where(root => !string.IsNullOrWhiteSpace(root)).ToArray();

    public IReadOnlyList<string> Roots => _roots;

    /// <summary>
    /// Roots are returned in search order: environment entries, per-user bundles, app-local
    /// bundles, then the repository artifacts folder. Duplicates are not removed here because
    /// Discover de-duplicates by file path.
    /// </summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        var roots = new List<string>();
        var configured = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configured))
            roots.AddRange(configured.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        roots.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrareTor", "bundles"));
        roots.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "bundles"));

        // Walks upward from the app directory to the nearest ancestor holding DrareTor.sln; if
        // none exists the loop ends at null and no artifacts root is added.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(System.IO.Path.Combine(directory.FullName, "DrareTor.sln")))
            directory = directory.Parent;
        if (directory is not null)
            roots.Add(System.IO.Path.Combine(directory.FullName, "artifacts", "runtime-engine-releases"));
        return roots;
    }

    public IReadOnlyList<EngineBundle> Discover()
        => _roots.Where(Directory.Exists)
            .SelectMany(root =>
            {
                // A root whose listing throws IOException here contributes no files instead of
                // failing the whole scan.
                try { return Directory.EnumerateFiles(root, "*.zip", SearchOption.AllDirectories); }
                catch (IOException) { return []; }
            })
            .Select(ReadBundle)
            .Where(bundle => bundle is not null)
            .Cast<EngineBundle>()
            .GroupBy(bundle => bundle.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(bundle => bundle.ReleaseId, StringComparer.Ordinal)
            .ToArray();

    public EngineBundleSelection Select(string? runtimeIdentifier, string? desiredReleaseId = null)
    {
        // A blank identifier cannot match any bundle, so a generic platform label is reported
        // instead.
        if (string.IsNullOrWhiteSpace(runtimeIdentifier)) return EngineBundleSelection.Missing("the detected platform");
        var bundles = Discover().Where(bundle => string.Equals(bundle.RuntimeIdentifier, runtimeIdentifier, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (bundles.Length == 0) return EngineBundleSelection.Missing(runtimeIdentifier);
        if (!string.IsNullOrWhiteSpace(desiredReleaseId))
        {
            // If the requested release is absent, control falls through to the default choice
            // below rather than reporting a miss.
            var exact = bundles.FirstOrDefault(bundle => string.Equals(bundle.ReleaseId, desiredReleaseId, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return new(true, runtimeIdentifier, exact, bundles, $"Selected {exact.ReleaseId}.");
        }
        // Where keeps Discover's order, so index 0 is the highest release id by ordinal
        // comparison.
        return new(true, runtimeIdentifier, bundles[0], bundles, $"Selected {bundles[0].ReleaseId}.");
    }

    private static EngineBundle? ReadBundle(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Backslashes are normalized, but the manifest must sit at the archive root; a nested
            // copy is not matched.
            var entry = zip.Entries.FirstOrDefault(entry => string.Equals(entry.FullName.Replace('\\', '/'), "engine-release.json", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<EngineManifestIdentity>(stream, ManifestOptions);
            return manifest?.ReleaseId is { Length: > 0 } id && manifest.RuntimeIdentifier is { Length: > 0 } runtime
                ? new EngineBundle(path, id, runtime, new FileInfo(path).Length)
                : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private sealed record EngineManifestIdentity(string ReleaseId, string RuntimeIdentifier);
}
