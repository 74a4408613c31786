/*
 * Keeps one versioned recovery snapshot as indented camelCase JSON in recovery.v1.json under the
 * given settings directory. Loading treats a missing, unreadable, malformed or non-version-1 file
 * as "no snapshot" and returns null. Saving writes a uniquely named temporary file beside the
 * target and then moves it over the target, so readers only ever see a complete file. An optional
 * hook and a caller predicate run between the write and the move, and the temporary file is
 * removed in every outcome.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace DrareTor.Studio.Services;

public sealed class StudioRecoveryService
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public StudioRecoveryService(string settingsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        RecoveryFilePath = Path.Combine(settingsDirectory, "recovery.v1.json");
    }

    public string RecoveryFilePath { get; }

    /// <summary>
    /// Runs after the temporary file is written and before the cancellation and canPublish checks,
    /// so it can pause or fail a save at the point just before the move.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforePublish { get; set; }

    public async Task<StudioRecoverySnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(RecoveryFilePath)) return null;
            var json = await File.ReadAllTextAsync(RecoveryFilePath, cancellationToken)
                .ConfigureAwait(false);
            var snapshot = JsonSerializer.Deserialize<StudioRecoverySnapshot>(json, SerializerOptions);
            // Any other Version, including a snapshot that deserialized to null, is discarded
            // rather than returned.
            return snapshot?.Version == 1 ? snapshot : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task SaveAsync(
        StudioRecoverySnapshot snapshot,
        CancellationToken cancellationToken = default,
        Func<bool>? canPublish = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var directory = Path.GetDirectoryName(RecoveryFilePath)
            ?? throw new InvalidOperationException("Recovery file must have a parent directory.");
        Directory.CreateDirectory(directory);
        // The leading dot and the GUID keep concurrent saves from sharing a temporary file. Using
        // the target's own directory keeps the final move a rename on the same volume.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(RecoveryFilePath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            var json = JsonSerializer.Serialize(snapshot, SerializerOptions);
            await File.WriteAllTextAsync(temporaryPath, json, Utf8WithoutBom, cancellationToken)
                .ConfigureAwait(false);
            if (BeforePublish is not null)
                await BeforePublish(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // When the predicate returns false the save ends without replacing the existing file,
            // and the finally block deletes the temporary file.
            if (canPublish is not null && !canPublish()) return;
            File.Move(temporaryPath, RecoveryFilePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only cleans up
            // after an early return or an exception.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public void Delete()
    {
        if (File.Exists(RecoveryFilePath)) File.Delete(RecoveryFilePath);
    }
}
