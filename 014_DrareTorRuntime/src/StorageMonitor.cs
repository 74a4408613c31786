using DrareTor.Runtime.Core;

namespace DrareTor.Runtime
{
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The runtime's decision about its own durable storage.
    ///
    /// The historian is append-only and otherwise grows until the disk fills,
    /// and a full disk takes the whole machine with it rather than just this
    /// process. The monitor measures the volume the data directory lives on,
    /// deletes what falls outside the retention policy, trims the log files
    /// and asks SQLite to give the space back, and then decides what the
    /// process may *do* about it.
    ///
    /// Those last two are deliberately separate. Running maintenance is work;
    /// stopping the world is a last resort:
    ///
    ///   Healthy — everything is accepted, everything is written.
    ///   Warning — still accepted and still written; operators are told.
    ///   Critical — storage has run out of room. Process history is no
    ///              longer written.
    ///
    /// Control operations are never blocked on storage: a command can still
    /// change the process, and the audit that says who changed it continues.
    /// Dropping that audit to save disk space would be the wrong trade.
    /// </summary>
    public sealed class StorageMonitor : BackgroundService
    {
        public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(30);

        private readonly StorageOptions _options;
        private readonly SqliteRuntimeStore _store;
        private readonly IStorageProbe _probe;
        private readonly ILogger<StorageMonitor> _logger;

        private long _deletedRows;
        private long _suppressedSamples;
        private long _maintenancePasses;
        private DateTimeOffset? _lastMaintenanceUtc;
        private string? _lastError;
        private StorageSnapshot _snapshot;
        private IReadOnlyList<StorageTableMetrics>? _tables;
        private int _levelVolatile = (int)StorageLevel.Healthy;
        private readonly object _sync = new();

        public StorageMonitor(
            StorageOptions options,
            SqliteRuntimeStore store,
            IStorageProbe probe,
            ILogger<StorageMonitor> logger,
            StorageProbeOverride? probeOverride = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            ProbeOverride = probeOverride;
        }

        public StorageProbeOverride? ProbeOverride { get; }

        /// <summary>
        /// Whether the historian may write; false while storage is critical.
        /// </summary>
        public bool HistorianWriteAllowed =>
            Volatile.Read(ref _levelVolatile) != (int)StorageLevel.Critical;

        public StorageLevel Level => (StorageLevel)Volatile.Read(ref _levelVolatile);

        public StorageOptions Options => _options;

        /// <summary>
        /// Samples and alarm transitions dropped because the disk was full.
        /// This is a *count of loss* and operators are expected to watch it.
        /// </summary>
        public long SuppressedSamples => Interlocked.Read(ref _suppressedSamples);

        public long DeletedRows => Interlocked.Read(ref _deletedRows);

        public long MaintenancePasses => Interlocked.Read(ref _maintenancePasses);

        public StorageSnapshot Snapshot
        {
            get { lock (_sync) return _snapshot; }
        }

        /// <summary>
        /// Called by the historian when a suppressed write actually lost data
        /// (batch rows that did not fit the buffer and could not be persisted).
        /// </summary>
        internal void CountSuppressedSamples(int count)
        {
            if (count > 0)
            {
                Interlocked.Add(ref _suppressedSamples, count);
            }
        }

        /// <summary>
        /// A failed write asked for immediate protection. The critical level
        /// holds until the next evaluation proves the storage has recovered.
        /// </summary>
        public void ForceCritical(string reason)
        {
            if (Interlocked.Exchange(ref _levelVolatile, (int)StorageLevel.Critical) == (int)StorageLevel.Critical)
            {
                return;
            }

            _logger.LogError("Storage is critical because a write failed: {Reason}", reason);
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await RunPassAsync(runRetention: false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The first measurement must not be what stops the runtime coming up:
                // a storage problem discovered *after* start is reported honestly, and
                // a storage problem that prevents starting at all is a different bug.
                _logger.LogWarning(exception, "The first storage measurement failed; it will be retried on the next pass.");
            }

            await base.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (ProbeOverride != null)
            {
                _logger.LogWarning(
                    "Storage is being measured by '{Probe}', not by the file system. This is a test seam and must never appear in a running installation.",
                    ProbeOverride.ProbeType);
            }

            _logger.LogInformation(
                "Storage policy: {Policy}; warning below {Warning} MB free, critical below {Critical} MB free, database ceiling {Ceiling} MB.",
                _options.Describe(),
                _options.WarningFreeBytes / (1024 * 1024),
                _options.CriticalFreeBytes / (1024 * 1024),
                _options.MaxDatabaseBytes / (1024 * 1024));

            DateTimeOffset lastMaintenance = DateTimeOffset.MinValue;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    bool due = now - lastMaintenance >= _options.MaintenanceInterval;
                    await RunPassAsync(due, stoppingToken).ConfigureAwait(false);
                    if (due)
                    {
                        lastMaintenance = now;
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    lock (_sync)
                    {
                        _lastError = exception.Message;
                    }

                    _logger.LogError(exception, "Storage maintenance failed.");
                }

                try
                {
                    await Task.Delay(ProbeInterval, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Measure the volume and the database, evaluate the policy, and (when
        /// asked) run retention. Public so a pass can be forced without waiting
        /// for the next probe interval.
        /// </summary>
        /// <param name="refreshTableMetrics">When <c>true</c> the per-table
        /// metrics are re-read this pass even when retention does not run.</param>
        public async Task<StorageSnapshot> RunPassAsync(bool runRetention, CancellationToken cancellationToken = default, bool refreshTableMetrics = false)
        {
            string dataDirectory = _options.DataDirectory ?? ".";
            StorageVolume volume = _probe.Read(dataDirectory);
            StorageFileMetrics files = _store.ReadFileMetrics(dataDirectory);

            StorageLevel previous = Level;
            StorageLevel level = StoragePolicy.Evaluate(_options, volume, files.DatabaseBytes);
            Volatile.Write(ref _levelVolatile, (int)level);
            int rotated = LogRotation.Maintain(_options, _logger);

            if (runRetention && !_options.KeepForever)
            {
                await RunRetentionAsync(cancellationToken).ConfigureAwait(false);
                _tables = await _store.ReadStorageMetricsAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (refreshTableMetrics || _tables == null)
            {
                _tables = await _store.ReadStorageMetricsAsync(cancellationToken).ConfigureAwait(false);
            }

            IReadOnlyList<StorageTableMetrics> tables = _tables!;
            _lastMaintenanceUtc = DateTimeOffset.UtcNow;

            StorageSnapshot snapshot = new(
                level,
                volume,
                files,
                tables,
                _lastMaintenanceUtc,
                DeletedRows,
                _lastError,
                StoragePolicy.Describe(_options, volume, files.DatabaseBytes));

            lock (_sync)
            {
                _snapshot = snapshot;
            }

            if (level != previous)
            {
                if (level == StorageLevel.Healthy)
                {
                    _logger.LogInformation("Storage is healthy again: {Reason}", snapshot.Reason);
                }
                else if (level == StorageLevel.Critical)
                {
                    _logger.LogError(
                        "Storage is critical: {Reason}. Process history is no longer being written; control operations and their audit continue. {Suppressed} sample(s) have been dropped so far, {Rotated} log file(s) removed by rotation.",
                        snapshot.Reason,
                        SuppressedSamples,
                        rotated);
                }
                else
                {
                    _logger.LogWarning("Storage warning: {Reason}", snapshot.Reason);
                }
            }

            return snapshot;
        }

        private async Task RunRetentionAsync(CancellationToken cancellationToken)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            IReadOnlyList<StorageTableMetrics> metrics = await _store.ReadStorageMetricsAsync(cancellationToken).ConfigureAwait(false);

            int deleted = 0;

            deleted += await DeleteClassAsync("tag_history", now.AddDays(-_options.HistorianDays), _store.DeleteHistoryBatchAsync, cancellationToken, metrics).ConfigureAwait(false);
            deleted += await DeleteClassAsync("alarm_events", now.AddDays(-_options.AlarmEventDays), _store.DeleteAlarmEventsBatchAsync, cancellationToken, metrics).ConfigureAwait(false);
            deleted += await DeleteClassAsync("audit_log", now.AddDays(-_options.SecurityAuditDays), _store.DeleteAuditBatchAsync, cancellationToken, metrics).ConfigureAwait(false);
            deleted += await DeleteClassAsync("command_audit", now.AddDays(-_options.CommandAuditDays), _store.DeleteCommandAuditBatchAsync, cancellationToken, metrics).ConfigureAwait(false);

            deleted += await TrimToCeilingAsync(cancellationToken).ConfigureAwait(false);

            if (deleted > 0)
            {
                Interlocked.Add(ref _deletedRows, deleted);

                // Only a large delete leaves the statistics stale enough to be
                // worth a full re-analyze.
                if (deleted >= _options.DeleteBatchSize * 10)
                {
                    await _store.AnalyzeAsync(cancellationToken).ConfigureAwait(false);
                }

                await _store.VacuumIncrementalAsync(8192, cancellationToken).ConfigureAwait(false);
                await _store.CheckpointAsync(cancellationToken).ConfigureAwait(false);
            }

            _lastMaintenanceUtc = now;
            Interlocked.Increment(ref _maintenancePasses);
            lock (_sync)
            {
                _lastError = null;
            }
        }

        /// <summary>
        /// An unbounded historian is the one way this component could still
        /// produce the failure it exists to prevent, so the ceiling is a
        /// guarantee and not a target: when the database passes it, the oldest
        /// history is removed until it fits.
        /// </summary>
        private async Task<int> TrimToCeilingAsync(CancellationToken cancellationToken)
        {
            if (_options.MaxDatabaseBytes <= 0)
            {
                return 0;
            }

            string dataDirectory = _options.DataDirectory ?? ".";
            StorageFileMetrics files = _store.ReadFileMetrics(dataDirectory);
            if (files.DatabaseBytes <= _options.MaxDatabaseBytes)
            {
                return 0;
            }

            if (!await _store.CanReturnFreePagesAsync(cancellationToken).ConfigureAwait(false))
            {
                // Deleting rows from a database with no incremental vacuum
                // does not shrink the file, so doing it would remove history
                // while the file stays exactly the same size. Say so loudly.
                _logger.LogError(
                    "The runtime database is {Size} MB, above the {Ceiling} MB ceiling, but this database was created without incremental vacuum, so deleting history would not return the space. Shorten --storage-historian-days or move the data directory; nothing has been deleted for size.",
                    files.DatabaseBytes / (1024 * 1024),
                    _options.MaxDatabaseBytes / (1024 * 1024));
                return 0;
            }

            int deleted = 0;

            for (int batch = 0; batch < Math.Max(1, _options.MaxDeleteBatchesPerPass); batch++)
            {
                int affected = await _store.DeleteHistoryBatchAsync(
                    DateTimeOffset.UtcNow,
                    Math.Max(1, _options.DeleteBatchSize),
                    cancellationToken).ConfigureAwait(false);
                deleted += affected;

                await _store.VacuumIncrementalAsync(8192, cancellationToken).ConfigureAwait(false);

                // Re-measure the file after every batch and stop the moment it
                // is back under the ceiling, or once there is no history left.
                if (affected == 0 || _store.ReadFileMetrics(dataDirectory).DatabaseBytes <= _options.MaxDatabaseBytes)
                {
                    break;
                }

                // Keep the batches from each holding the write lock and the WAL
                // growing for the whole duration of a large trim.
                await _store.CheckpointPassiveAsync(cancellationToken).ConfigureAwait(false);

                if (_options.DeleteBatchPauseMs > 0)
                {
                    await Task.Delay(_options.DeleteBatchPauseMs, cancellationToken).ConfigureAwait(false);
                }
            }

            if (deleted > 0)
            {
                _logger.LogWarning(
                    "The runtime database was above its {Ceiling} MB ceiling; {Count} of the oldest history row(s) were removed to bring it back down. Control and security audit are untouched.",
                    _options.MaxDatabaseBytes / (1024 * 1024),
                    deleted);
            }

            return deleted;
        }

        /// <summary>
        /// Delete one history family one small batch at a time, and checkpoint
        /// between batches so a large delete neither locks readers out nor
        /// leaves a huge WAL behind.
        /// </summary>
        private async Task<int> DeleteClassAsync(
            string table,
            DateTimeOffset cutoffUtc,
            Func<DateTimeOffset, int, CancellationToken, Task<int>> deleteBatch,
            CancellationToken cancellationToken,
            IReadOnlyList<StorageTableMetrics> metrics)
        {
            if (cutoffUtc == DateTimeOffset.MinValue)
            {
                return 0;
            }

            DateTimeOffset? oldest = metrics
                .FirstOrDefault(item => item.Table.Equals(table, StringComparison.OrdinalIgnoreCase))?
                .OldestUtc;
            if (oldest == null || oldest >= cutoffUtc)
            {
                return 0;
            }

            int deleted = 0;

            for (int batch = 0; batch < Math.Max(1, _options.MaxDeleteBatchesPerPass); batch++)
            {
                int affected = await deleteBatch(cutoffUtc, Math.Max(1, _options.DeleteBatchSize), cancellationToken).ConfigureAwait(false);
                deleted += affected;

                // A short final batch (or an empty one) means the table is
                // already caught up and further passes would be wasted work.
                if (affected < Math.Max(1, _options.DeleteBatchSize))
                {
                    break;
                }

                // Checkpoint after each batch so the WAL does not grow for the
                // whole duration of the delete.
                await _store.CheckpointPassiveAsync(cancellationToken).ConfigureAwait(false);

                if (_options.DeleteBatchPauseMs > 0)
                {
                    await Task.Delay(_options.DeleteBatchPauseMs, cancellationToken).ConfigureAwait(false);
                }
            }

            if (deleted > 0)
            {
                _logger.LogInformation(
                    "Retention removed {Count} row(s) from {Table} older than {Cutoff:u}.",
                    deleted,
                    table,
                    cutoffUtc);
            }

            return deleted;
        }
    }
}
