/*
 * Keeps a logs directory bounded by moving oversized files into numbered backups and deleting .log
 * files older than a retention period. Maintain walks the directory once, calls RotateIfLarge on
 * each live file, and uses IsRotatedBackup so existing backups are never shifted again. Rotated
 * command-audit-fallback files count toward the returned total but are never deleted by age. A
 * failure on one file is logged as a warning and the walk continues.
 */
using Microsoft.Extensions.Logging;

namespace DrareTor.Runtime.Core;

/// <summary>Time- and size-based log rotation for runtime text logs.</summary>
public static class LogRotation
{
    /// <summary>Removes expired logs and rotates any log that crossed the size limit.</summary>
    public static int Maintain(StorageOptions options, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        var removed = 0;
        var logsDir = options.LogsDirectory;
        // A missing directory returns 0 rather than throwing.
        if (!Directory.Exists(logsDir)) return 0;
        foreach (var path in Directory.EnumerateFiles(logsDir))
        {
            try
            {
                var name = Path.GetFileName(path);
                if (IsFallbackAudit(name))
                {
                    // A rotation counts as a removal here, although the data survives in the .1
                    // backup.
                    if (!IsRotatedBackup(name) && RotateIfLarge(path, options.MaxLogBytes, options.MaxLogFiles)) removed++;
                    continue;
                }
                if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsRotatedBackup(name)) RotateIfLarge(path, options.MaxLogBytes, options.MaxLogFiles);
                // File.Exists is checked again because a rotation may just have moved path to its
                // .1 name.
                if (options.LogRetentionDays > 0 && File.Exists(path) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-options.LogRetentionDays))
                {
                    File.Delete(path);
                    removed++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "A log file could not be rotated or removed: {File}", path);
            }
        }
        return removed;
    }
    private static bool IsFallbackAudit(string name) => name.StartsWith("command-audit-fallback", StringComparison.OrdinalIgnoreCase);
    private static bool IsRotatedBackup(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var dot = stem.LastIndexOf('.');
        // For example, stem "app.3" yields 3, so the file is a backup, while "app" has no dot and
        // is not.
        return dot > 0 && int.TryParse(stem[(dot + 1)..], out var value) && value > 0;
    }

    /// <summary>Rotates a single file when MaxLogBytes is configured and exceeded.</summary>
    public static bool RotateIfLarge(string path, long maxBytes, int maxFiles)
    {
        if (maxBytes <= 0 || !File.Exists(path) || new FileInfo(path).Length < maxBytes) return false;

        var directory = Path.GetDirectoryName(path)!;
        var fileName = Path.GetFileName(path);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Shifting runs from the highest index down so that each move lands on a slot already
        // vacated. With maxFiles 3, .2 goes to .3, then .1 goes to .2, then the live file goes to
        // .1.
        for (var index = Math.Max(1, maxFiles) - 1; index >= 1; index--)
        {
            var source = Path.Combine(directory, $"{stem}.{index}{extension}");
            if (File.Exists(source)) File.Move(source, Path.Combine(directory, $"{stem}.{index + 1}{extension}"), overwrite: true);
        }
        File.Move(path, Path.Combine(directory, stem + ".1" + extension), overwrite: true);
        foreach (var stale in Directory.EnumerateFiles(directory, stem + ".*" + extension)
                                       .Where(candidate => Suffix(candidate, stem, extension) > Math.Max(1, maxFiles)).ToArray())
            File.Delete(stale);
        return true;
    }
    private static int Suffix(string path, string stem, string extension)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // Non-numeric suffixes yield 0, so those files are never deleted as stale.
        return int.TryParse(name.Length > stem.Length + 1 ? name[(stem.Length + 1)..] : string.Empty, out var value) ? value : 0;
    }
}
