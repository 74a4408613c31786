/*
 * Keeps the current value of each defined HMI variable in memory, seeded from each descriptor's
 * initial value and optionally restored from storage by InitializeAsync. SetAsync records the
 * command with the context's sink first, then checks Control permission, converts the raw value to
 * the declared type and swaps it in under a lock. After that it saves persistent variables as
 * invariant-culture text and passes the new value to channel subscribers and the ValueChanged
 * event. One lock object guards the value map and the subscriber set.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Threading.Channels;
using DrareTor.Security;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

public sealed record RuntimeHmiVariableValue(
    string Id,
    string Name,
    HmiVariableType DataType,
    object Value,
    bool Persistent,
    HmiVariableScope Scope,
    string? ScreenId,
    DateTimeOffset TimestampUtc)
{
    /// <summary>
    /// Formattable values are rendered with the invariant culture, so 1.5 stays "1.5" rather than
    /// "1,5". This text is also what gets persisted and read back. A null Value yields an empty
    /// string.
    /// </summary>
    public string DisplayValue => Value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : Value?.ToString() ?? string.Empty;
}

public sealed record HmiVariableWriteResult(
    bool Success,
    RuntimeHmiVariableValue? Value,
    string? Error = null,
    ValueConversionFailure? ConversionFailure = null,
    bool NotRecorded = false)
{
    public static HmiVariableWriteResult Accepted(RuntimeHmiVariableValue value) => new(true, value);
    public static HmiVariableWriteResult Rejected(string error, ValueConversionFailure? failure = null) => new(false, null, error, failure);
    /// <summary>
    /// Only this factory sets NotRecorded. It marks writes abandoned because the write-ahead record
    /// failed, as distinct from recorded rejections.
    /// </summary>
    public static HmiVariableWriteResult Unrecorded(string error) => new(false, null, error, null, NotRecorded: true);
}

/// <summary>Runtime store for persistent and session HMI variables.</summary>
public sealed class HmiVariableStore
{
    public const int DefaultSubscriptionCapacity = 256;
    private readonly Dictionary<string, RuntimeHmiVariableDescriptor> _definitions;
    private readonly Dictionary<string, RuntimeHmiVariableValue> _values;
    private readonly SqliteRuntimeStore _store;
    private readonly SecurityAuthorizer _authorizer;
    /// <summary>
    /// Guards _values and _subscriptions. _definitions is only read after the constructor, so its
    /// lookups are not taken under this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly HashSet<Channel<RuntimeHmiVariableValue>> _subscriptions = [];

    public HmiVariableStore(IEnumerable<RuntimeHmiVariableDescriptor> definitions, SqliteRuntimeStore store, SecurityAuthorizer? authorizer = null)
    {
        _store = store;
        _authorizer = authorizer ?? new SecurityAuthorizer();
        // ToDictionary throws if two descriptors share an Id.
        _definitions = definitions.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // Every defined variable has a value from the start, so _values[id] always finds an entry
        // for a known id.
        _values = _definitions.Values.ToDictionary(item => item.Id, CreateInitialValue, StringComparer.Ordinal);
    }

    public event EventHandler<RuntimeHmiVariableValue>? ValueChanged;

    /// <summary>
    /// Stored entries are skipped when their id is unknown, their definition is not persistent, or
    /// their text no longer converts. Returns the count restored, so three stored rows with one
    /// unknown id give 2.
    /// </summary>
    public async Task<int> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The read completes before the lock is taken, so the lock is never held across an await.
        var persisted = await _store.ReadHmiVariableStateAsync(cancellationToken);
        var restored = 0;
        lock (_sync)
        {
            foreach (var item in persisted)
            {
                if (_definitions.TryGetValue(item.Key, out var definition) && definition.Persistent && TryCreateValue(definition, item.Value, out var value, out _))
                {
                    _values[item.Key] = value!;
                    restored++;
                }
            }
        }
        return restored;
    }

    public IReadOnlyList<RuntimeHmiVariableValue> Snapshot()
    {
        lock (_sync)
            return _values.Values.OrderBy(value => value.Id, StringComparer.Ordinal).ToArray();
    }

    public bool TryGet(string id, out RuntimeHmiVariableValue value)
    {
        lock (_sync)
            return _values.TryGetValue(id, out value!);
    }

    /// <summary>Records the command ahead of acceptance, checks authorization, converts the value, commits it in memory, persists persistent variables and notifies subscribers.</summary>
    public async Task<HmiVariableWriteResult> SetAsync(CommandContext context, object? rawValue, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var requestedName = context.ResourceId;
        var summary = RuntimeCommandService.Describe(rawValue);
        // The write-ahead record comes before authorization and validation, so denied and invalid
        // attempts also leave a trail. If recording fails, nothing else is checked.
        var handle = await context.Sink.BeginAsync(context, summary, cancellationToken: cancellationToken);
        if (!handle.WriteAheadRecorded)
            return HmiVariableWriteResult.Unrecorded(handle.WriteAheadFailure!);
        // A denied caller gets the exception rather than a result, after the denial is reported to
        // the sink.
        try { _authorizer.Require(context.Actor, RuntimePermission.Control, SecurityResource.Tag(requestedName)); }
        catch (SecurityDeniedException denied)
        {
            await context.Sink.AuthorizationDeniedAsync(context, denied.Message, summary, cancellationToken);
            throw;
        }
        if (!_definitions.TryGetValue(requestedName, out var definition))
        {
            var error = $"HMI variable '{requestedName}' does not exist.";
            await context.Sink.RejectedAsync(context, error, summary, cancellationToken);
            return HmiVariableWriteResult.Rejected(error);
        }
        if (!TryCreateValue(definition, rawValue, out var value, out var failure))
        {
            await context.Sink.RejectedAsync(context, failure!.Message, summary, cancellationToken);
            return HmiVariableWriteResult.Rejected(failure.Message, failure);
        }
        RuntimeHmiVariableValue previous;
        Channel<RuntimeHmiVariableValue>[] subscriptions;
        // Only the swap and the subscriber copy happen under the lock. Subscribers added or
        // removed after this point are not seen by this write.
        lock (_sync)
        {
            previous = _values[requestedName];
            _values[requestedName] = value!;
            subscriptions = _subscriptions.ToArray();
        }
        if (definition.Persistent)
            await _store.WriteHmiVariableStateAsync(requestedName, value!.DisplayValue, cancellationToken);
        foreach (var subscription in subscriptions)
            subscription.Writer.TryWrite(value!);
        ValueChanged?.Invoke(this, value!);
        await context.Sink.ConfirmedAsync(context, summary, writtenRaw: value!.DisplayValue, confirmedValue: value.DisplayValue, result: value.Persistent ? $"HMI variable '{requestedName}' changed from {previous.DisplayValue} to {value.DisplayValue} and persisted." : $"HMI variable '{requestedName}' changed from {previous.DisplayValue} to {value.DisplayValue}.", cancellationToken: cancellationToken);
        return HmiVariableWriteResult.Accepted(value);
    }

    public HmiVariableSubscription Subscribe(int capacity = DefaultSubscriptionCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        var channel = Channel.CreateBounded<RuntimeHmiVariableValue>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false
        });
        lock (_sync) { _subscriptions.Add(channel); }
        // The channel is removed under the lock before the writer is completed, so the reader sees
        // the stream end after draining what was buffered.
        return new HmiVariableSubscription(channel.Reader, () => { lock (_sync) _subscriptions.Remove(channel); channel.Writer.TryComplete(); });
    }

    private static RuntimeHmiVariableValue CreateInitialValue(RuntimeHmiVariableDescriptor definition)
    {
        if (TryCreateValue(definition, definition.InitialValue, out var value, out _))
            return value!;
        // Falls back to the type's default when the initial value cannot be converted, so
        // construction does not fail on it.
        return new RuntimeHmiVariableValue(definition.Id, definition.Name, definition.DataType, ValueConversionSemantics.DefaultValue(definition.DataType), definition.Persistent, definition.Scope, definition.ScreenId, DateTimeOffset.UtcNow);
    }

    private static bool TryCreateValue(RuntimeHmiVariableDescriptor definition, object? raw, out RuntimeHmiVariableValue? value, out ValueConversionFailure? failure)
    {
        if (!ValueConversionSemantics.TryConvert(raw, definition.DataType, out var converted, out failure))
        {
            value = null;
            return false;
        }
        value = new RuntimeHmiVariableValue(definition.Id, definition.Name, definition.DataType, converted!, definition.Persistent, definition.Scope, definition.ScreenId, DateTimeOffset.UtcNow);
        return true;
    }
}

public sealed class HmiVariableSubscription : IDisposable
{
    private Action? _dispose;
    internal HmiVariableSubscription(ChannelReader<RuntimeHmiVariableValue> reader, Action dispose) { Reader = reader; _dispose = dispose; }
    public ChannelReader<RuntimeHmiVariableValue> Reader { get; }
    /// <summary>
    /// Exchanging to null makes the callback run at most once, even under repeated or concurrent
    /// Dispose.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
