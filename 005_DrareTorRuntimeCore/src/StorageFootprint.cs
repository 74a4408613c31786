/*
 * Measures free space on the volume that holds the history store and turns it into a health level
 * with a readable reason. FileSystemStorageProbe.Read resolves a path to its volume and returns a
 * StorageVolume, marked unmeasured when the query fails. StoragePolicy.Evaluate and Describe then
 * run the same ordered checks against that volume and the database size, so the level and its
 * explanation agree. StorageSnapshot holds one moment's result: level, reason, volume, file and
 * table metrics, and the last maintenance outcome.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace DrareTor.Runtime.Core;

/// <summary>The history store's size and health at one moment, with the reason for its level.</summary>
public sealed record StorageSnapshot
{
    [JsonConverter(typeof(JsonStringEnumConverter<StorageLevel>))]
    public StorageLevel Level { get; init; }
    public StorageVolume Volume { get; init; }
    public StorageFileMetrics Files { get; init; }
    public IReadOnlyList<StorageTableMetrics> Tables { get; init; }
    public DateTimeOffset? LastMaintenanceUtc { get; init; }
    public long DeletedRows { get; init; }
    public string? LastMaintenanceError { get; init; }
    public string? Reason { get; init; }

    public StorageSnapshot(StorageLevel Level, StorageVolume Volume, StorageFileMetrics Files, IReadOnlyList<StorageTableMetrics> Tables, DateTimeOffset? LastMaintenanceUtc = null, long DeletedRows = 0, string? LastMaintenanceError = null, string? Reason = null)
    {
        this.Level = Level;
        this.Volume = Volume;
        this.Files = Files;
        this.Tables = Tables;
        this.LastMaintenanceUtc = LastMaintenanceUtc;
        this.DeletedRows = DeletedRows;
        this.LastMaintenanceError = LastMaintenanceError;
        this.Reason = Reason;
    }

    /// <summary>
    /// Matches table names case-insensitively and returns the first match, or null when no table
    /// has that name.
    /// </summary>
    public StorageTableMetrics? Table(string name)
        => Tables.FirstOrDefault(item => item.Table.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Healthy and any level not listed read as "healthy"; a null Reason is concatenated as empty,
    /// giving just "warning: ".
    /// </summary>
    public string DescribeLevel() => Level switch
    {
        StorageLevel.Warning => "warning: " + Reason,
        StorageLevel.Critical => "critical: " + Reason,
        _ => "healthy"
    };

    public void Deconstruct(out StorageLevel Level, out StorageVolume Volume, out StorageFileMetrics Files, out IReadOnlyList<StorageTableMetrics> Tables, out DateTimeOffset? LastMaintenanceUtc, out long DeletedRows, out string? LastMaintenanceError, out string? Reason)
    {
        Level = this.Level;
        Volume = this.Volume;
        Files = this.Files;
        Tables = this.Tables;
        LastMaintenanceUtc = this.LastMaintenanceUtc;
        DeletedRows = this.DeletedRows;
        LastMaintenanceError = this.LastMaintenanceError;
        Reason = this.Reason;
    }
}

/// <summary>
/// Reads the storage Volume through P/Invoke and reports the Volume that contains a path.
///
/// On Windows the mount point holding the path is resolved first and queried for its space.
/// Other platforms fall back to DriveInfo.
/// </summary>
public sealed class FileSystemStorageProbe : IStorageProbe
{
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathName(string path, char[] volumePathName, int bufferLength);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(
        string? directory,
        out ulong freeBytesAvailable,
        out ulong totalBytes,
        out ulong totalFreeBytes);

    public StorageVolume Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The full path is what the returned volume reports, even when the query itself runs
        // against an ancestor directory.
        var full = Path.GetFullPath(path);

        try
        {
            // GetDiskFreeSpaceEx requires an existing directory, so a history file is queried through its folder.
            var probe = full;
            // Walks up to the nearest ancestor that exists; for C:\data\hist\run.db where only
            // C:\data exists, the probe becomes C:\data. The loop stops at the root, where
            // GetDirectoryName returns null or empty.
            while (!Directory.Exists(probe) && !File.Exists(probe))
            {
                var parent = Path.GetDirectoryName(probe);
                if (string.IsNullOrEmpty(parent)) break;
                probe = parent;
            }

            // The Windows query resolves mount points inside a drive; when it fails, the code
            // falls through to DriveInfo on the path root.
            if (OperatingSystem.IsWindows() && TryReadWindowsVolume(probe, out var free, out var total, out var name))
                return new StorageVolume(full, free, total, name);

            var root = Path.GetPathRoot(probe);
            // A free size of long.MaxValue with Measured false keeps free-space thresholds from
            // tripping; StoragePolicy checks Measured first regardless.
            if (string.IsNullOrEmpty(root)) return new StorageVolume(full, long.MaxValue, 0, null) { Measured = false };

            var info = new DriveInfo(root);
            return new StorageVolume(full, info.AvailableFreeSpace, info.TotalSize, info.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Refusing to write because a free-space query failed would turn a monitoring gap into an outage.
            return new StorageVolume(path, long.MaxValue, 0, null) { Measured = false };
        }
    }

    private static bool TryReadWindowsVolume(string path, out long free, out long total, out string? name)
    {
        free = 0;
        total = 0;
        name = null;

        var volumePath = new char[261];
        if (!GetVolumePathName(path, volumePath, volumePath.Length))
            return false;

        // The buffer starts zero-filled, so trimming the trailing nulls leaves only the volume
        // path the call wrote.
        var volume = new string(volumePath).TrimEnd('\0');
        if (volume.Length == 0)
            return false;

        if (!GetDiskFreeSpaceEx(volume, out var volumeFree, out var volumeTotal, out _))
            return false;

        // The unsigned counts are cast to long for StorageVolume.
        free = (long)volumeFree;
        total = (long)volumeTotal;
        name = volume;
        return true;
    }
}

/// <summary>Turns measurements into a decision, separate from measuring so it can be tested against fixed numbers.</summary>
public static class StoragePolicy
{
    /// <summary>
    /// Levels outside the three known ones rank as 0, the same as Healthy.
    /// </summary>
    public static int Severity(StorageLevel level) => level switch
    {
        StorageLevel.Healthy => 0,
        StorageLevel.Warning => 1,
        StorageLevel.Critical => 2,
        _ => 0
    };

    /// <summary>
    /// On equal severity the left argument is returned.
    /// </summary>
    public static StorageLevel Worst(StorageLevel left, StorageLevel right)
        => Severity(left) >= Severity(right) ? left : right;

    public static StorageLevel Evaluate(StorageOptions options, StorageVolume volume, long databaseBytes)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(volume);

        // An unmeasured volume counts as healthy, so a failed free-space query never escalates the
        // level by itself.
        if (!volume.Measured)
            return StorageLevel.Healthy;

        // Critical is tested before Warning, so with a critical threshold of 1 GB, a warning
        // threshold of 5 GB and 3 GB free, the result is Warning, while 800 MB free gives
        // Critical.
        if (volume.FreeBytes <= options.CriticalFreeBytes)
            return StorageLevel.Critical;

        if (volume.FreeBytes <= options.WarningFreeBytes)
            return StorageLevel.Warning;

        // The database-size ceiling applies only when free space passed both checks; a
        // MaxDatabaseBytes of zero or less turns it off.
        if (options.MaxDatabaseBytes > 0 && databaseBytes >= options.MaxDatabaseBytes)
            return StorageLevel.Warning;

        return StorageLevel.Healthy;
    }

    /// <summary>
    /// Keeps the same order of checks as Evaluate so the message matches the level; a change to one
    /// needs the same change to the other.
    /// </summary>
    public static string Describe(StorageOptions options, StorageVolume volume, long databaseBytes)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(volume);

        if (!volume.Measured)
            return $"the volume holding '{volume.Path}' could not be measured; the Runtime is recording without knowing how much room is left";

        if (volume.FreeBytes <= options.CriticalFreeBytes)
            return $"{Mb(volume.FreeBytes)} MB free is below the critical threshold of {Mb(options.CriticalFreeBytes)} MB; process history is not being written";

        if (volume.FreeBytes <= options.WarningFreeBytes)
            return $"{Mb(volume.FreeBytes)} MB free is below the warning threshold of {Mb(options.WarningFreeBytes)} MB";

        if (options.MaxDatabaseBytes > 0 && databaseBytes >= options.MaxDatabaseBytes)
            return string.Create(CultureInfo.InvariantCulture, $"the history database is {Mb(databaseBytes)} MB, at or above the {Mb(options.MaxDatabaseBytes)} MB ceiling");

        return "healthy";
    }

    /// <summary>
    /// Integer division truncates, so 1,572,864 bytes shows as 1 MB and anything under 1,048,576
    /// shows as 0.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024L * 1024);
}
