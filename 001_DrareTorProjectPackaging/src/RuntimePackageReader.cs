/*
 * Reads a zipped package from disk into memory and checks it in stages, stopping after the first
 * stage that finds a problem. The stages are: entry names and duplicates, presence and JSON of the
 * manifest, the content hash, the paths the manifest names, and finally the scenes, tags and HMI
 * variables. Each stage appends messages to one diagnostics list, and a result carries a package
 * only when that list is empty. The content hash is recomputed with the writer's own routine over
 * every entry except the manifest, so reader and writer must agree on that routine.
 */
using System.IO.Compression;
using System.Text.Json;
using DrareTor.Rendering.Core;

namespace DrareTor.ProjectPackaging;

/// <summary>
/// Reads and verifies a <c>.metapkg</c>: safe entry names, a manifest, a content hash that
/// matches, every path the manifest names present, and parseable scenes, tags and HMI variables.
/// </summary>
public sealed class RuntimePackageReader
{
    public async Task<RuntimePackageReadResult> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<string>();
        if (!File.Exists(path))
        {
            return Fail($"Package '{path}' does not exist.");
        }

        // Ordinal keys keep entry names that differ only in case as separate entries.
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        byte[]? manifestBytes = null;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName;
                // Names ending in '/' are directory entries and carry no data.
                if (name.EndsWith('/'))
                {
                    continue;
                }

                // A rejected name is recorded but reading continues, so one pass reports every bad
                // entry; any such message ends the read before the manifest is parsed.
                if (!IsSafeEntryName(name))
                {
                    diagnostics.Add($"Entry '{name}' has an absolute or parent-relative path.");
                    continue;
                }

                using var buffer = new MemoryStream();
                await using (Stream source = entry.Open())
                {
                    await source.CopyToAsync(buffer, cancellationToken);
                }

                // The manifest is held apart from files because both the content hash and Files
                // exclude it.
                if (name == RuntimePackageWriter.ManifestPath)
                {
                    // A second manifest is reported and the later copy replaces the earlier one;
                    // the read then fails at the diagnostics check below.
                    if (manifestBytes is not null)
                    {
                        diagnostics.Add($"Entry '{name}' occurs more than once.");
                    }

                    manifestBytes = buffer.ToArray();
                }
                else if (!files.TryAdd(name, buffer.ToArray()))
                {
                    diagnostics.Add($"Entry '{name}' occurs more than once.");
                }
            }
        }
        catch (InvalidDataException exception)
        {
            // Only zip-format errors become a result here; I/O errors and cancellation propagate
            // to the caller.
            return Fail($"Package '{path}' is not a valid zip archive: {exception.Message}");
        }

        if (diagnostics.Count > 0)
        {
            return new RuntimePackageReadResult(null, diagnostics);
        }

        if (manifestBytes is null)
        {
            return Fail("The package holds no manifest.json.");
        }

        RuntimePackageManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<RuntimePackageManifest>(manifestBytes, RuntimePackage.JsonOptions);
        }
        catch (JsonException exception)
        {
            return Fail($"manifest.json is not valid: {exception.Message}");
        }

        if (manifest is null)
        {
            return Fail("manifest.json is empty.");
        }

        // Hex case is ignored, so a manifest hash written in upper case still matches the
        // lower-case hash computed here.
        string actualHash = RuntimePackageWriter.ComputeContentSha256(files);
        if (!string.Equals(actualHash, manifest.ContentSha256, StringComparison.OrdinalIgnoreCase))
        {
            return Fail($"The content hash {actualHash} does not match the manifest's {manifest.ContentSha256}.");
        }

        // A null path in the manifest stays in this sequence and is reported as missing by the
        // filter below.
        IEnumerable<string> named = new[] { manifest.TagsPath, manifest.ViewerPath, manifest.HmiVariablesPath }
            .Concat((manifest.Screens ?? []).Select(item => item.Path))
            .Concat((manifest.Faceplates ?? []).Select(item => item.Path))
            .Concat((manifest.Assets ?? []).Select(item => item.Path));
        diagnostics.AddRange(named
            .Where(item => item is null || !files.ContainsKey(item))
            .Select(item => $"The manifest names '{item}', which the package does not hold."));
        if (diagnostics.Count > 0)
        {
            return new RuntimePackageReadResult(null, diagnostics);
        }

        // Every named path was checked present above, so the lookups in ReadDocument find their
        // bytes; parse failures from all four reads are collected before the single check that
        // follows.
        var screens = ReadScenes(manifest.Screens ?? [], files, diagnostics);
        var faceplates = ReadScenes(manifest.Faceplates ?? [], files, diagnostics);
        // A failed or null tag document falls back to an empty array, but its message still fails
        // the read.
        RuntimeTagDescriptor[] tags = ReadDocument<RuntimeTagDescriptor[]>(manifest.TagsPath, files, diagnostics) ?? [];
        RuntimeHmiVariableDescriptor[] variables = ReadDocument<RuntimeHmiVariableDescriptor[]>(manifest.HmiVariablesPath, files, diagnostics) ?? [];
        if (diagnostics.Count > 0)
        {
            return new RuntimePackageReadResult(null, diagnostics);
        }

        return new RuntimePackageReadResult(new RuntimePackage(manifest, files, screens, faceplates, tags, variables), []);

        static RuntimePackageReadResult Fail(string message) => new(null, [message]);
    }

    /// <summary>
    /// Rejects empty names, leading slashes, backslashes, rooted paths and any empty, '.' or '..'
    /// segment; for example 'a//b' fails on its empty segment and 'a/./b' on its '.' segment.
    /// </summary>
    private static bool IsSafeEntryName(string name) =>
        name.Length > 0
        && !name.StartsWith('/')
        && !name.Contains('\\')
        && !Path.IsPathRooted(name)
        && !name.Split('/').Any(part => part is "" or "." or "..");

    /// <summary>
    /// Keys each parsed scene by its descriptor id; a scene that fails to parse is skipped with a
    /// message, and a repeated id keeps the first scene and reports the repeat.
    /// </summary>
    private static Dictionary<string, RenderScene> ReadScenes(
        IEnumerable<RuntimeScreenDescriptor> descriptors,
        IReadOnlyDictionary<string, byte[]> files,
        List<string> diagnostics)
    {
        var scenes = new Dictionary<string, RenderScene>(StringComparer.Ordinal);
        foreach (RuntimeScreenDescriptor descriptor in descriptors)
        {
            if (ReadDocument<RenderScene>(descriptor.Path, files, diagnostics) is { } scene
                && !scenes.TryAdd(descriptor.Id, scene))
            {
                diagnostics.Add($"Scene id '{descriptor.Id}' occurs more than once.");
            }
        }

        return scenes;
    }

    /// <summary>
    /// Returns null on a JSON error or a literal null document and adds a message either way, so
    /// callers learn of failure only through the diagnostics list.
    /// </summary>
    private static T? ReadDocument<T>(string path, IReadOnlyDictionary<string, byte[]> files, List<string> diagnostics)
        where T : class
    {
        try
        {
            T? value = JsonSerializer.Deserialize<T>(files[path], RuntimePackage.JsonOptions);
            if (value is null)
            {
                diagnostics.Add($"'{path}' is empty.");
            }

            return value;
        }
        catch (JsonException exception)
        {
            diagnostics.Add($"'{path}' is not valid: {exception.Message}");
            return null;
        }
    }
}
