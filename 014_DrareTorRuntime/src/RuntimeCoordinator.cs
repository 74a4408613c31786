/*
 * Runs the hosted start and stop sequence around one background history writer. StartAsync first
 * settles the command audit: it replays spooled records, reconciles unfinished commands and
 * records the instance start. It then restores HMI variables, starts the writer, subscribes to tag
 * and alarm events and only then starts the drivers. Tag samples that pass the change filter and
 * every alarm event share one bounded channel, which the writer drains by batching samples and
 * storing alarms one by one. _sync guards the diagnostic fields, while the two written counters
 * use Interlocked.
 */
using System.Threading.Channels;
using DrareTor.Runtime.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DrareTor.Runtime;

/// <summary>
/// Starts the runtime's work when the host starts: reconciles the command audit, loads
/// the HMI variables, brings up the alarm engine and the protocol drivers, and writes tag
/// history and alarm events while storage allows it. Writes the stop marker at shutdown.
/// </summary>
public sealed class RuntimeCoordinator : IHostedService
{
    private const int HistoryBufferCapacity = 10_000;
    private const int HistoryBatchSize = 500;

    private readonly CommandAuditService _audit;
    private readonly RuntimeAuditIdentity _identity;
    private readonly HmiVariableStore _variables;
    private readonly TagEngine _tags;
    private readonly AlarmEngine _alarms;
    private readonly IReadOnlyList<IRuntimeProtocolDriver> _drivers;
    private readonly SqliteRuntimeStore _store;
    private readonly StorageMonitor _storage;
    private readonly ILogger<RuntimeCoordinator> _logger;
    private readonly TagHistoryChangeFilter _historyFilter = new();
    /// <summary>
    /// Holds at most 10,000 queued items. With DropWrite, a write to a full channel discards the
    /// new item instead of waiting, so the event handlers never block. SingleReader matches the
    /// single writer task.
    /// </summary>
    private readonly Channel<object> _historian = Channel.CreateBounded<object>(
        new BoundedChannelOptions(HistoryBufferCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private readonly Dictionary<string, string> _driverStates = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    private Task? _writer;
    private DateTimeOffset? _startedUtc;
    private int _replayedAuditRecords;
    private int _interruptedOperations;
    private int _hmiVariablesRestored;
    private long _historyWritten;
    private long _alarmEventsWritten;
    private string? _lastWriteError;

    public RuntimeCoordinator(
        CommandAuditService audit,
        RuntimeAuditIdentity identity,
        HmiVariableStore variables,
        TagEngine tags,
        AlarmEngine alarms,
        IEnumerable<IRuntimeProtocolDriver> drivers,
        SqliteRuntimeStore store,
        StorageMonitor storage,
        ILogger<RuntimeCoordinator> logger)
    {
        _audit = audit;
        _identity = identity;
        _variables = variables;
        _tags = tags;
        _alarms = alarms;
        _drivers = drivers.ToArray();
        _store = store;
        _storage = storage;
        _logger = logger;
    }

    /// <summary>What was started and what the historian has written, for <c>/api/diagnostics/runtime</c>.</summary>
    public object Diagnostics
    {
        get
        {
            // All fields except the Interlocked counters and the queue length are read under
            // _sync. Driver states are copied into an array, so the returned object does not
            // change when drivers report later.
            lock (_sync)
            {
                return new
                {
                    startedUtc = _startedUtc,
                    replayedAuditRecords = _replayedAuditRecords,
                    interruptedOperations = _interruptedOperations,
                    hmiVariablesRestored = _hmiVariablesRestored,
                    drivers = _driverStates.Select(item => new { name = item.Key, state = item.Value }).ToArray(),
                    historyWritten = Interlocked.Read(ref _historyWritten),
                    alarmEventsWritten = Interlocked.Read(ref _alarmEventsWritten),
                    historianQueueLength = _historian.Reader.Count,
                    lastWriteError = _lastWriteError
                };
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Attached before replay and reconciliation, so warnings raised during them reach the log;
        // it is detached only at the end of StopAsync.
        _audit.Warning += OnAuditWarning;
        int replayed = await _audit.ReplayFallbackAsync(cancellationToken);
        // The number of commands marked interrupted is logged and also passed into the instance
        // start record.
        int interrupted = await _audit.ReconcileAsync(_identity, cancellationToken);
        await _audit.RecordInstanceStartAsync(_identity, interrupted, cancellationToken);
        if (interrupted > 0)
        {
            _logger.LogWarning("{Count} command(s) left unfinished by the previous run were marked interrupted.", interrupted);
        }

        int restored = await _variables.InitializeAsync(cancellationToken);
        lock (_sync)
        {
            _replayedAuditRecords = replayed;
            _interruptedOperations = interrupted;
            _hmiVariablesRestored = restored;
        }

        // Started with CancellationToken.None, so the writer is not bound to the start token. It
        // ends only after StopAsync completes the channel and the queue is drained.
        _writer = Task.Run(WriteHistoryAsync, CancellationToken.None);
        _tags.TagChanged += OnTagChanged;
        _alarms.AlarmChanged += OnAlarmChanged;
        foreach (var driver in _drivers)
        {
            try
            {
                await driver.StartAsync(cancellationToken);
                SetDriverState(driver.Name, "Started");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                SetDriverState(driver.Name, "Failed: " + exception.Message);
                _logger.LogError(exception, "The {Driver} driver did not start.", driver.Name);
            }
        }

        lock (_sync)
        {
            _startedUtc = DateTimeOffset.UtcNow;
        }

        _logger.LogInformation(
            "Runtime started for project {Project} ({Hash}); {Replayed} spooled audit record(s) replayed.",
            _identity.ProjectId,
            _identity.PackageSha256,
            replayed);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _tags.TagChanged -= OnTagChanged;
        _alarms.AlarmChanged -= OnAlarmChanged;
        // The handlers are already detached here. Completing the channel lets the writer empty
        // what is queued, after which WaitToReadAsync returns false and the task ends. An Enqueue
        // still in flight sees TryWrite fail and counts its item as suppressed.
        _historian.Writer.TryComplete();
        if (_writer is not null)
        {
            // If the stop token fires before the writer finishes, WaitAsync throws and the stop
            // record below is not written.
            await _writer.WaitAsync(cancellationToken);
        }

        await _audit.RecordInstanceStopAsync(_identity, cancellationToken);
        _audit.Warning -= OnAuditWarning;
    }

    private void OnAuditWarning(string message) => _logger.LogWarning("Command audit: {Message}", message);

    private void OnTagChanged(object? sender, TagSample sample)
    {
        // Samples the filter rejects are dropped without being counted as suppressed.
        if (_historyFilter.ShouldPersist(sample))
        {
            Enqueue(sample);
        }
    }

    private void OnAlarmChanged(object? sender, AlarmEvent alarm) => Enqueue(alarm);

    private void Enqueue(object item)
    {
        // When storage forbids historian writes, the channel is skipped and the item adds one to
        // the suppressed count.
        if (!_storage.HistorianWriteAllowed || !_historian.Writer.TryWrite(item))
        {
            _storage.CountSuppressedSamples(1);
        }
    }

    private async Task WriteHistoryAsync()
    {
        List<HistoryRecord> history = new(HistoryBatchSize);
        while (await _historian.Reader.WaitToReadAsync())
        {
            history.Clear();
            // Only tag samples count toward the 500-item batch, and alarm events are written as
            // soon as they are read. For a queue of sample A, alarm X and sample B, X is stored
            // first, then A and B together in one append.
            while (history.Count < HistoryBatchSize && _historian.Reader.TryRead(out object? item))
            {
                if (item is TagSample sample)
                {
                    history.Add(new HistoryRecord(
                        sample.TimestampUtc,
                        sample.TagId,
                        sample.DisplayValue,
                        sample.Quality,
                        sample.Error,
                        sample.Origin));
                }
                else if (item is AlarmEvent alarm)
                {
                    await WriteAsync(1, async () =>
                    {
                        await _store.RecordAlarmEventAsync(alarm);
                        Interlocked.Increment(ref _alarmEventsWritten);
                    });
                }
            }

            if (history.Count > 0)
            {
                await WriteAsync(history.Count, async () =>
                {
                    await _store.AppendHistoryAsync(history);
                    Interlocked.Add(ref _historyWritten, history.Count);
                });
            }
        }
    }

    private async Task WriteAsync(int count, Func<Task> write)
    {
        // Storage can change between queueing and writing, so it is checked again here. A refused
        // batch counts all of its items, so a batch of 500 samples adds 500.
        if (!_storage.HistorianWriteAllowed)
        {
            _storage.CountSuppressedSamples(count);
            return;
        }

        try
        {
            await write();
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                _lastWriteError = exception.Message;
            }

            _storage.CountSuppressedSamples(count);
            _storage.ForceCritical(exception.Message);
        }
    }

    private void SetDriverState(string name, string state)
    {
        lock (_sync)
        {
            _driverStates[name] = state;
        }
    }
}
