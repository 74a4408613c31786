/*
 * Writes a package by sealing the caller's manifest with a hash of the content, then zipping the
 * manifest first and the content entries after it in ordinal path order, each with a fixed
 * timestamp. The finished temporary file is then moved over the destination. The hash routine is
 * shared with the reader, which recomputes it to verify what was written.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DrareTor.ProjectPackaging;

/// <summary>
/// Writes a <c>.metapkg</c>: a zip of the content entries plus <c>manifest.json</c>, whose
/// <see cref="RuntimePackageManifest.ContentSha256"/> covers every other entry.
/// The same input gives the same bytes.
/// </summary>
public sealed class RuntimePackageWriter
{
    /// <summary>
    /// Reserved name of the manifest entry; the reader and the hash both treat it as outside the
    /// content.
    /// </summary>
    internal const string ManifestPath = "manifest.json";

    /// <summary>
    /// Every entry gets this fixed time so that identical input yields identical archive bytes.
    /// </summary>
    private static readonly DateTimeOffset EntryTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public async Task WriteAsync(
        string destinationPath,
        RuntimePackageManifest manifest,
        IReadOnlyDictionary<string, byte[]> content,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(content);
        if (content.ContainsKey(ManifestPath))
        {
            throw new ArgumentException($"The content must not hold '{ManifestPath}'; the writer adds it.", nameof(content));
        }

        string fullPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The with expression makes a copy, so the caller's manifest is left unchanged and only
        // the copy carries the hash.
        RuntimePackageManifest sealedManifest = manifest with { ContentSha256 = ComputeContentSha256(content) };

        // Writing goes to a uniquely named sibling file, so an interrupted write leaves the
        // destination untouched; the finally block removes that file whenever the move did not
        // happen.
        string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                await AddEntryAsync(archive, ManifestPath, JsonSerializer.SerializeToUtf8Bytes(sealedManifest, RuntimePackage.JsonOptions), cancellationToken);
                // Sorting fixes the entry order regardless of the dictionary's enumeration order.
                foreach (KeyValuePair<string, byte[]> entry in content.OrderBy(item => item.Key, StringComparer.Ordinal))
                {
                    await AddEntryAsync(archive, entry.Key, entry.Value, cancellationToken);
                }
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>SHA-256 (lower-case hex) over each entry's path and bytes, in ordinal path order.</summary>
    internal static string ComputeContentSha256(IEnumerable<KeyValuePair<string, byte[]>> content)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[8];
        foreach (KeyValuePair<string, byte[]> entry in content.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            byte[] path = Encoding.UTF8.GetBytes(entry.Key);
            // Each path and body is prefixed by its 8-byte little-endian length, so entry
            // boundaries are unambiguous: path 'ab' with body 'c' and path 'a' with body 'bc' hash
            // differently.
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(length, path.Length);
            hash.AppendData(length);
            hash.AppendData(path);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(length, entry.Value.Length);
            hash.AppendData(length);
            hash.AppendData(entry.Value);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static async Task AddEntryAsync(ZipArchive archive, string path, byte[] bytes, CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        entry.LastWriteTime = EntryTimestamp;
        await using Stream target = entry.Open();
        await target.WriteAsync(bytes, cancellationToken);
    }
}
