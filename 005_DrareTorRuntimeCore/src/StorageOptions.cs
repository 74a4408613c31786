/*
 * Immutable retention, disk-space, delete-batching and log-rotation settings whose defaults
 * callers override through init properties.
 */
namespace DrareTor.Runtime;

public sealed record StorageOptions
{
    /// <summary>
    /// Shared instance holding every default below; as a record, variants can be derived with a
    /// with-expression without altering it.
    /// </summary>
    public static readonly StorageOptions Default = new();

    public int HistorianDays { get; init; } = 30;
    public int CommandAuditDays { get; init; } = 365;
    public int SecurityAuditDays { get; init; } = 365;
    public int AlarmEventDays { get; init; } = 180;
    public int LogRetentionDays { get; init; } = 14;
    public int MaintenanceIntervalMinutes { get; init; } = 15;
    public bool KeepForever { get; init; }

    /// <summary>
    /// Long literals keep these products from overflowing int: 2 GiB warning, 512 MiB critical, 16
    /// GiB database cap.
    /// </summary>
    public long WarningFreeBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    public long CriticalFreeBytes { get; init; } = 512L * 1024 * 1024;
    public long MaxDatabaseBytes { get; init; } = 16L * 1024 * 1024 * 1024;
    public int DeleteBatchSize { get; init; } = 5000;
    public int MaxDeleteBatchesPerPass { get; init; } = 40;
    public int DeleteBatchPauseMs { get; init; } = 100;

    public long MaxLogBytes { get; init; } = 4L * 1024 * 1024;
    public int MaxLogFiles { get; init; } = 5;

    public string? DataDirectory { get; init; }
    /// <summary>
    /// A null DataDirectory falls back to the current directory, giving "./logs".
    /// </summary>
    public string LogsDirectory => Path.Combine(DataDirectory ?? ".", "logs");
    /// <summary>
    /// Clamped to at least one minute, so zero or negative settings become 1 minute.
    /// </summary>
    public TimeSpan MaintenanceInterval =>
        TimeSpan.FromMinutes(Math.Max(1, MaintenanceIntervalMinutes));

    /// <summary>
    /// KeepForever replaces the whole summary; otherwise each retention prints in days with the
    /// interval setting as given.
    /// </summary>
    public string Describe()
        => KeepForever
            ? "keep-forever"
            : $"historian={HistorianDays}d command={CommandAuditDays}d audit={SecurityAuditDays}d " +
              $"alarms={AlarmEventDays}d logs={LogRetentionDays}d every {MaintenanceIntervalMinutes}m";
}
