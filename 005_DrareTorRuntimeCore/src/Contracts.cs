/*
 * Immutable records carrying tag history entries, volume free/total space with a derived usage
 * fraction and text, per-table row counts with time range, and database-related file sizes.
 */
using System.Text.Json;
using System.Runtime.Versioning;
using DrareTor.ProjectModel;

namespace DrareTor.Runtime.Core;

public sealed record HistoryRecord(
    DateTimeOffset TimestampUtc,
    string TagId,
    string Value,
    TagQuality Quality,
    string? Error,
    TagValueOrigin Origin = TagValueOrigin.Source);

public sealed record StorageVolume(
    string Path,
    long FreeBytes,
    long TotalBytes,
    string VolumeName)
{
    public bool Measured { get; init; } = true;

    /// <summary>
    /// A non-positive total yields 0 rather than dividing by zero; for example, 250 free of 1000
    /// gives 0.75.
    /// </summary>
    public double UsedFraction => TotalBytes <= 0 ? 0 : 1.0 - ((double)FreeBytes / TotalBytes);

    /// <summary>
    /// Integer division by 1048576 truncates to whole MB, and unmeasured volumes show only the
    /// path.
    /// </summary>
    public string Describe() => Measured
        ? $"{FreeBytes / 1048576} MB free of {TotalBytes / 1048576} MB on '{VolumeName ?? Path}'"
        : $"not measured ('{Path}')";
}

public sealed record StorageTableMetrics(
    string Table,
    long Rows,
    DateTimeOffset? OldestUtc,
    DateTimeOffset? NewestUtc)
{
    public bool IsRetainedEvidence { get; init; }
}

public sealed record StorageFileMetrics(
    long DatabaseBytes,
    long? WalBytes,
    long? SharedMemoryBytes,
    long LogBytes,
    long FallbackAuditBytes);
