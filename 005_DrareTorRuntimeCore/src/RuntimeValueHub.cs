/*
 * Keeps device tags, HMI variables and system variables in one map keyed by id and pushes changes
 * to subscribers. The constructor fills the map from tag and variable snapshots plus system
 * values, then attaches to the change events and starts a one-second timer for system values.
 * Changes go through Publish, which skips candidates equal to the stored value. Any other
 * candidate is stamped with the next sequence under the lock and queued to each subscription.
 * Subscriptions merge pending values by id and end when they exceed their capacity; the hub counts
 * both cases.
 */
using System.Globalization;
using System.Text.Json;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>
/// The merged live value space of the Runtime: device tags, HMI variables and system variables, each change
/// stamped with one increasing publication sequence, fanned out to coalescing subscribers.
/// </summary>
public sealed class RuntimeValueHub : IDisposable
{
    private readonly TagEngine _tags;
    private readonly HmiVariableStore _variables;
    private readonly string _projectId;
    private readonly DateTimeOffset _startedUtc;
    private readonly string _version;
    /// <summary>
    /// Called on every system refresh to report the command queue length.
    /// </summary>
    private readonly Func<int> _queueLength;
    /// <summary>
    /// Guards _values, _subscriptions and the increments of _sequence.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Tag, variable and system values share one key space, so equal ids of different kinds replace
    /// each other.
    /// </summary>
    private readonly Dictionary<string, RuntimeValue> _values = new(StringComparer.Ordinal);
    private readonly HashSet<RuntimeValueSubscription> _subscriptions = [];
    private readonly Timer _systemTimer;
    /// <summary>
    /// Incremented only under _sync inside Store; read without the lock through Interlocked.Read.
    /// </summary>
    private long _sequence;
    private long _coalesced;
    private long _resynchronized;

    public RuntimeValueHub(
        TagEngine tags,
        HmiVariableStore variables,
        string projectId,
        DateTimeOffset startedUtc,
        string version,
        Func<int> queueLength)
    {
        _tags = tags ?? throw new ArgumentNullException(nameof(tags));
        _variables = variables ?? throw new ArgumentNullException(nameof(variables));
        _projectId = projectId;
        _startedUtc = startedUtc;
        _version = version;
        _queueLength = queueLength;
        // Seeding happens before the handlers are attached; each seeded value gets its own
        // sequence, 1 to n.
        lock (_sync)
        {
            foreach (TagSample sample in tags.Snapshot())
                Store(FromTag(sample));
            foreach (RuntimeHmiVariableValue variable in variables.Snapshot())
                Store(FromVariable(variable));
            foreach (RuntimeValue system in SystemValues())
                Store(system);
        }

        _tags.TagChanged += OnTagChanged;
        _variables.ValueChanged += OnVariableChanged;
        // The first tick comes after one second.
        _systemTimer = new Timer(_ => RefreshSystemValues(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>The sequence of the newest publication.</summary>
    public long Sequence => Interlocked.Read(ref _sequence);

    public int ActiveSubscriptions
    {
        get { lock (_sync) return _subscriptions.Count; }
    }

    /// <summary>Values that replaced a still-undelivered value of the same id for a subscriber.</summary>
    public long CoalescedValues => Interlocked.Read(ref _coalesced);

    /// <summary>Subscribers that fell too far behind and were told to resynchronize.</summary>
    public long ResynchronizedSubscribers => Interlocked.Read(ref _resynchronized);

    /// <summary>Every current value together with the sequence they are consistent with.</summary>
    public RuntimeValueSnapshot Capture()
    {
        // Refreshes first, so uptime and counters in the snapshot are current.
        RefreshSystemValues();
        lock (_sync)
            return new RuntimeValueSnapshot(_sequence, Ordered());
    }

    public IReadOnlyList<RuntimeValue> Snapshot() => Capture().Values;

    public bool TryGet(string id, out RuntimeValue value)
    {
        lock (_sync)
            return _values.TryGetValue(id, out value!);
    }

    /// <summary>
    /// A subscriber that receives each changed value once, the newest per id when it falls behind; beyond
    /// <paramref name="capacity"/> distinct pending values it is ended and must resynchronize from a snapshot.
    /// </summary>
    public RuntimeValueSubscription Subscribe(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        var subscription = new RuntimeValueSubscription(this, capacity);
        lock (_sync)
            _subscriptions.Add(subscription);
        return subscription;
    }

    public void Dispose()
    {
        _systemTimer.Dispose();
        _tags.TagChanged -= OnTagChanged;
        _variables.ValueChanged -= OnVariableChanged;
        RuntimeValueSubscription[] subscriptions;
        lock (_sync)
            subscriptions = _subscriptions.ToArray();
        foreach (RuntimeValueSubscription subscription in subscriptions)
            subscription.Dispose();
    }

    internal void Unsubscribe(RuntimeValueSubscription subscription)
    {
        lock (_sync)
            _subscriptions.Remove(subscription);
    }

    internal void CountCoalesced() => Interlocked.Increment(ref _coalesced);

    internal void CountResynchronized() => Interlocked.Increment(ref _resynchronized);

    private void OnTagChanged(object? sender, TagSample sample)
    {
        Publish([FromTag(sample)]);
        // A tag change can change the good, bad and forced counts, so the system values are
        // refreshed right away.
        RefreshSystemValues();
    }

    private void OnVariableChanged(object? sender, RuntimeHmiVariableValue value) => Publish([FromVariable(value)]);

    private void RefreshSystemValues() => Publish(SystemValues());

    /// <summary>Publishes the values that differ from the current ones, each with the next sequence.</summary>
    private void Publish(IEnumerable<RuntimeValue> candidates)
    {
        lock (_sync)
        {
            foreach (RuntimeValue candidate in candidates)
            {
                // A value that only differs in its raw Value or its timestamp is skipped. For
                // example, the same display "12.5" with a newer timestamp publishes nothing.
                if (_values.TryGetValue(candidate.Id, out RuntimeValue? current)
                    && current.Kind == candidate.Kind && current.DisplayValue == candidate.DisplayValue
                    && current.Quality == candidate.Quality && current.IsForced == candidate.IsForced && current.Error == candidate.Error)
                    continue;
                RuntimeValue published = Store(candidate);
                // Iterates over a copy, because an overflowing subscription calls Unsubscribe
                // during Enqueue on this thread, and the reentrant lock would let it change the
                // set mid-loop.
                foreach (RuntimeValueSubscription subscription in _subscriptions.ToArray())
                    subscription.Enqueue(published);
            }
        }
    }

    private RuntimeValue Store(RuntimeValue value)
    {
        // The sequence is stamped before serialization so that StreamJson includes it.
        RuntimeValue stamped = value with { Sequence = ++_sequence };
        stamped = stamped with { StreamJson = JsonSerializer.Serialize(stamped, RuntimePackage.JsonOptions) };
        _values[stamped.Id] = stamped;
        return stamped;
    }

    private RuntimeValue[] Ordered() => _values.Values
        .OrderBy(value => value.Kind)
        .ThenBy(value => value.Id, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Sequence 0 is a placeholder that Store replaces.
    /// </summary>
    private static RuntimeValue FromTag(TagSample sample) => new(
        RuntimeValueKind.DeviceTag, sample.TagId, sample.Value, sample.DisplayValue, sample.Quality, sample.TimestampUtc, 0,
        sample.IsForced, sample.Error);

    /// <summary>
    /// HMI variables are always published with Good quality.
    /// </summary>
    private static RuntimeValue FromVariable(RuntimeHmiVariableValue value) => new(
        RuntimeValueKind.LocalVariable, value.Id, value.Value, value.DisplayValue, TagQuality.Good, value.TimestampUtc, 0);

    private IEnumerable<RuntimeValue> SystemValues()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        RuntimeTagCounters counters = _tags.Counters();
        // Uptime is clamped at 0 and cut to whole seconds: a start 90.7 s ago gives 90. Booleans
        // are shown as "true" or "false", because Convert.ToString would give "True"; other values
        // use the invariant culture.
        return new (string Id, object Value)[]
        {
            (SystemVariableCatalog.RuntimeOnlineId, true),
            (SystemVariableCatalog.RuntimeUptimeSecondsId, Math.Max(0L, (long)(now - _startedUtc).TotalSeconds)),
            (SystemVariableCatalog.RuntimeVersionId, _version),
            (SystemVariableCatalog.ProjectId, _projectId),
            (SystemVariableCatalog.TagsTotalCountId, (long)counters.Total),
            (SystemVariableCatalog.TagsGoodCountId, (long)counters.Good),
            (SystemVariableCatalog.TagsBadCountId, (long)counters.Bad),
            (SystemVariableCatalog.TagsForcedCountId, (long)counters.Forced),
            (SystemVariableCatalog.CommandsQueueLengthId, (long)_queueLength()),
        }.Select(item => new RuntimeValue(
            RuntimeValueKind.SystemVariable,
            item.Id,
            item.Value,
            item.Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(item.Value, CultureInfo.InvariantCulture) ?? string.Empty,
            TagQuality.Good,
            now,
            0)).ToArray();
    }
}

/// <summary>
/// One live subscriber of the <see cref="RuntimeValueHub"/>. Pending values are coalesced per id; the order of
/// delivery is the publication sequence.
/// </summary>
public sealed class RuntimeValueSubscription : IDisposable
{
    private readonly RuntimeValueHub _hub;
    private readonly int _capacity;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by id, so a newer value replaces an undelivered older one; this is how values are
    /// merged.
    /// </summary>
    private readonly Dictionary<string, RuntimeValue> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// The maximum count of 1 folds any number of Enqueue calls into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private bool _completed;
    private bool _overflowed;

    internal RuntimeValueSubscription(RuntimeValueHub hub, int capacity)
    {
        _hub = hub;
        _capacity = capacity;
    }

    /// <summary>True once the subscription ended: disposed, or overflowed and needing a resynchronization.</summary>
    public bool Completed
    {
        get { lock (_sync) return _completed; }
    }

    /// <summary>True when more than the capacity of distinct values were pending, so values were lost.</summary>
    public bool Overflowed
    {
        get { lock (_sync) return _overflowed; }
    }

    /// <summary>Takes every pending value, oldest publication first.</summary>
    public IReadOnlyList<RuntimeValue> Dequeue()
    {
        lock (_sync)
        {
            // A merged id takes the position of its newest publication.
            RuntimeValue[] values = _pending.Values.OrderBy(value => value.Sequence).ToArray();
            _pending.Clear();
            return values;
        }
    }

    /// <summary>Completes when a value is pending or the subscription has ended.</summary>
    public async Task WaitForValuesAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            if (_pending.Count > 0 || _completed)
                return;
        }

        // May return with nothing pending if a signal left over from an earlier Enqueue was
        // already drained by Dequeue, so callers should check again.
        await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_sync)
            _completed = true;
        _hub.Unsubscribe(this);
        // Wakes a waiter so it sees Completed.
        Signal();
    }

    internal void Enqueue(RuntimeValue value)
    {
        bool overflowed = false;
        lock (_sync)
        {
            if (_completed)
                return;
            // For example, with capacity 2 and A and B pending: a new A replaces the old one and
            // is counted as merged, while a new C overflows.
            if (_pending.ContainsKey(value.Id))
            {
                _hub.CountCoalesced();
            }
            else if (_pending.Count >= _capacity)
            {
                // The pending values are dropped, because after a loss the subscriber can only
                // resynchronize from a snapshot.
                _overflowed = true;
                _completed = true;
                _pending.Clear();
                overflowed = true;
            }

            if (!overflowed)
                _pending[value.Id] = value;
        }

        if (overflowed)
        {
            // Called outside this lock; during Publish the hub lock is already held by this
            // thread, and it is reentrant.
            _hub.CountResynchronized();
            _hub.Unsubscribe(this);
        }

        // Signals in both cases, so a waiter wakes for a new value or for the end.
        Signal();
    }

    private void Signal()
    {
        try
        {
            // The count check keeps the signal at 1 at most; the catch covers two threads both
            // seeing 0.
            if (_signal.CurrentCount == 0)
                _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }
}
