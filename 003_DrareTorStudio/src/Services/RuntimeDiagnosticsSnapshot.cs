/*
 * Records that carry a storage and runtime diagnostics report: free and total volume space, file
 * sizes, per-table row counts with time ranges, and process and protocol results stamped with
 * their capture time. The snapshot's two computed flags are derived from these values, not stored.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services;

public sealed record RuntimeStorageDiagnostics
{
    /// <summary>
    /// JSON reading and writing of Level go through StorageLevelTextConverter instead of the
    /// default string handling.
    /// </summary>
    [JsonConverter(typeof(StorageLevelTextConverter))]
    public string Level { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// default! only silences nullability warnings, so Volume stays null unless an initializer sets
    /// it; Files behaves the same.
    /// </summary>
    public RuntimeStorageVolume Volume { get; init; } = default!;

    public RuntimeStorageFiles Files { get; init; } = default!;

    public IReadOnlyList<RuntimeStorageTable> Tables { get; init; } = [];

    public DateTimeOffset? LastMaintenanceUtc { get; init; }

    public long DeletedRows { get; init; }

    public string? LastMaintenanceError { get; init; }

    /// <summary>
    /// Returns the first table whose name matches ignoring case, so "ABC" finds "abc", or null when
    /// none match.
    /// </summary>
    public RuntimeStorageTable? Table(string name) =>
        Tables.FirstOrDefault(item => item.Table.Equals(name, StringComparison.OrdinalIgnoreCase));
}

public sealed record RuntimeStorageVolume
{
    public long FreeBytes { get; init; }

    public long TotalBytes { get; init; }

    public string? VolumeName { get; init; }

    /// <summary>
    /// Defaults to true, so an unmeasured volume must set false explicitly.
    /// </summary>
    public bool Measured { get; init; } = true;
}

public sealed record RuntimeStorageFiles
{
    public long DatabaseBytes { get; init; }

    public long? WalBytes { get; init; }

    public long? SharedMemoryBytes { get; init; }

    public long LogBytes { get; init; }

    public long FallbackAuditBytes { get; init; }
}

public sealed record RuntimeStorageTable
{
    public string Table { get; init; } = string.Empty;

    public long Rows { get; init; }

    public DateTimeOffset? OldestUtc { get; init; }

    public DateTimeOffset? NewestUtc { get; init; }

    public bool IsRetainedEvidence { get; init; }
}

public sealed record RuntimeDiagnosticsSnapshot(
    RuntimeProcessDiagnostics? Runtime,
    IReadOnlyList<RuntimeProtocolDiagnostics> Protocols,
    string? RuntimeError,
    string? ProtocolsError,
    DateTimeOffset CapturedAtUtc)
{
    /// <summary>
    /// Depends only on Runtime being present, so a snapshot can be online and still report errors.
    /// </summary>
    public bool IsOnline => Runtime is not null;

    /// <summary>
    /// Error text that is empty or only whitespace counts as no error.
    /// </summary>
    public bool HasErrors =>
        !string.IsNullOrWhiteSpace(RuntimeError)
        || !string.IsNullOrWhiteSpace(ProtocolsError);
}
