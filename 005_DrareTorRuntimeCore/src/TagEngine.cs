/*
 * Keeps one live entry per configured tag and decides which sample is effective for it. Source
 * samples from Publish and CommitCommand go through Apply, while ForceAsync installs a force that
 * shadows the source until ReleaseForceAsync or its timer clears it. Every change is made under
 * one lock, and the resulting sample is then sent outside the lock to the bounded subscription
 * channels and the TagChanged event. Forces are audited through the command context's sink in
 * write-ahead order: the audit record must be accepted before authorization, validation and the
 * state change run. Expired timed forces are cleared both by one-shot timers and by the read
 * methods, and each expiry is audited when an audit sink and identity were supplied.
 */
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Security;

namespace DrareTor.Runtime.Core;

/// <summary>
/// The runtime's live tag table: one effective value per tag, fed by the protocol drivers and by committed
/// commands, overridden by authenticated forces until they are released or expire.
/// </summary>
public sealed class TagEngine
{
    /// <summary>
    /// Guards _entries, the mutable state of every Entry, _subscriptions and the _timedForces
    /// updates; notifications are sent only after it is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Open subscription channels; Notify writes to a copy taken under the lock, so subscribing or
    /// disposing during a notification does not disturb its loop.
    /// </summary>
    private readonly HashSet<Channel<TagSample>> _subscriptions = [];
    private readonly SecurityAuthorizer _authorizer;
    private readonly ICommandAuditSink? _audit;
    private readonly RuntimeAuditIdentity? _identity;
    /// <summary>
    /// Number of entries holding a force timer; ExpireDueForces reads it without the lock to skip
    /// the scan when it is zero.
    /// </summary>
    private int _timedForces;

    public TagEngine(
        IEnumerable<RuntimeTagDescriptor> tags,
        SecurityAuthorizer? authorizer = null,
        ICommandAuditSink? audit = null,
        RuntimeAuditIdentity? identity = null)
    {
        ArgumentNullException.ThrowIfNull(tags);
        _authorizer = authorizer ?? new SecurityAuthorizer();
        _audit = audit;
        _identity = identity;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Every tag starts with a null value, Unknown quality and Initial origin as both its
        // source and current sample; duplicate ids make ToDictionary throw ArgumentException.
        _entries = tags.ToDictionary(
            tag => tag.Id,
            tag => new Entry(tag, new TagSample(tag.Id, null, TagQuality.Unknown, now, null, TagValueOrigin.Initial)),
            StringComparer.Ordinal);
        // Built once from the same keys, so Definitions and _entries hold the same tag ids; the
        // write and force paths check Definitions before indexing _entries.
        Definitions = _entries.ToDictionary(item => item.Key, item => item.Value.Definition, StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, RuntimeTagDescriptor> Definitions { get; }

    /// <summary>Raised after the effective value, quality, error or force state of a tag changed.</summary>
    public event EventHandler<TagSample>? TagChanged;

    public IReadOnlyList<TagSample> Snapshot()
    {
        // Clears forces whose expiry time has passed before reading, so the snapshot does not show
        // a force that is already due but whose timer has not run yet.
        ExpireDueForces();
        // Ordered by ordinal tag id so repeated snapshots list the tags in a stable order.
        lock (_sync)
            return _entries.Values.Select(entry => entry.Current).OrderBy(sample => sample.TagId, StringComparer.Ordinal).ToArray();
    }

    public IReadOnlyList<RuntimeTagState> SnapshotStates()
    {
        ExpireDueForces();
        lock (_sync)
            return _entries.Values.Select(entry => entry.ToState()).OrderBy(state => state.TagId, StringComparer.Ordinal).ToArray();
    }

    public RuntimeTagCounters Counters()
    {
        // Unlike the snapshot and lookup methods this does not expire due forces first, so a force
        // whose timer has not yet run is still counted as forced.
        lock (_sync)
        {
            return new RuntimeTagCounters(
                _entries.Count,
                _entries.Values.Count(entry => entry.Current.Quality == TagQuality.Good),
                _entries.Values.Count(entry => entry.Current.Quality == TagQuality.Bad),
                _entries.Values.Count(entry => entry.Force is not null));
        }
    }

    public bool TryGet(string tagId, out TagSample sample)
    {
        ExpireDueForces();
        lock (_sync)
        {
            if (_entries.TryGetValue(tagId, out Entry? entry))
            {
                sample = entry.Current;
                return true;
            }
        }

        // The out value is null when the tag id is unknown; callers must check the return value.
        sample = null!;
        return false;
    }

    public bool TryGetState(string tagId, out RuntimeTagState state)
    {
        ExpireDueForces();
        lock (_sync)
        {
            if (_entries.TryGetValue(tagId, out Entry? entry))
            {
                state = entry.ToState();
                return true;
            }
        }

        state = null!;
        return false;
    }

    /// <summary>A bounded live feed of changed samples; the oldest are dropped when the reader falls behind.</summary>
    public TagSubscription Subscribe(int capacity)
    {
        // Zero or a negative capacity throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        // With DropOldest a write to a full channel discards the oldest queued sample, so Notify
        // never waits on a slow reader; several writers are allowed because any thread that
        // changes a tag notifies.
        var channel = Channel.CreateBounded<TagSample>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false
        });
        lock (_sync) { _subscriptions.Add(channel); }
        // The dispose action unregisters first so no further samples are written, then completes
        // the writer so the reader ends once it has drained what is queued.
        return new TagSubscription(channel.Reader, () =>
        {
            lock (_sync) { _subscriptions.Remove(channel); }
            channel.Writer.TryComplete();
        });
    }

    /// <summary>
    /// Publishes what a protocol driver read. While a force is in effect the source is remembered, and shown
    /// as the tag's source state, but the effective value stays forced.
    /// </summary>
    /// <param name="decodedDisplayValue">The decoded device value before scale and offset.</param>
    /// <param name="rawValue">The raw words or bits as read, for diagnostics.</param>
    /// <param name="rawHex">The raw bytes as hex, for diagnostics.</param>
    public TagSample Publish(
        string tagId,
        object? value,
        TagQuality quality,
        string? error = null,
        DateTimeOffset? timestampUtc = null,
        string? decodedDisplayValue = null,
        string? rawValue = null,
        string? rawHex = null)
    {
        // Without a timestamp the sample is stamped with the current UTC time.
        var sample = new TagSample(tagId, value, quality, timestampUtc ?? DateTimeOffset.UtcNow, error, TagValueOrigin.Source);
        // The diagnostic fields are stored even when the tag is forced, because Apply runs this
        // update before it checks for a force.
        return Apply(tagId, sample, entry =>
        {
            entry.DecodedDisplayValue = decodedDisplayValue;
            entry.RawValue = rawValue;
            entry.RawHex = rawHex;
        });
    }

    /// <summary>Commits a confirmed command value as the tag's source value (the simulator path).</summary>
    public TagSample CommitCommand(string tagId, object? engineeringValue)
    {
        var sample = new TagSample(tagId, engineeringValue, TagQuality.Good, DateTimeOffset.UtcNow, null, TagValueOrigin.Command);
        // The effective sample from Apply is discarded: while a force is in effect the committed
        // value only becomes the source, yet the caller still gets the command sample.
        Apply(tagId, sample, static _ => { });
        return sample;
    }

    public void RecordWrite(string tagId, TagWriteStatus status)
    {
        lock (_sync)
        {
            // Unknown tag ids are ignored.
            if (_entries.TryGetValue(tagId, out Entry? entry))
                entry.LastWrite = status;
        }
    }

    /// <summary>Checks that a tag exists, is writable and that the value converts to its data type.</summary>
    public TagWritePreparation PrepareWrite(string tagId, object value)
    {
        // Checks run in the order existence, writability, conversion; the definition is returned
        // with the two later failures so callers can still report on the tag.
        if (!Definitions.TryGetValue(tagId, out RuntimeTagDescriptor? definition))
            return TagWritePreparation.Failed($"Tag '{tagId}' does not exist.");
        if (!definition.Writable)
            return TagWritePreparation.Failed($"Tag '{tagId}' is read-only.", definition: definition);
        if (!ValueConversionSemantics.TryConvert(value, definition.DataType, out object? converted, out ValueConversionFailure? failure))
            return TagWritePreparation.Failed(failure!.Message, failure, definition);
        // On success EngineeringValue holds the value converted to the tag's data type.
        return new TagWritePreparation(true, null, null, converted, definition);
    }

    /// <summary>Holds a tag at a value, audited, until it is released or <paramref name="duration"/> elapses.</summary>
    public async Task<TagWriteResult> ForceAsync(
        CommandContext context,
        JsonElement value,
        TimeSpan? duration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        string tagId = context.ResourceId;
        // The audited request text is the content of a JSON string, and the raw JSON for anything
        // else, e.g. 42 or true.
        string requested = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
        // Write-ahead: the force is recorded before authorization or validation, and nothing is
        // applied unless the sink reports the record as written.
        CommandAuditHandle? handle = await context.Sink.BeginAsync(context, requested, cancellationToken: cancellationToken);
        if (handle?.WriteAheadRecorded != true)
            return TagWriteResult.Rejected(handle?.WriteAheadFailure ?? "The force could not be recorded, so it was not applied.");
        // A denied actor is audited and the SecurityDeniedException is rethrown, so this method
        // throws instead of returning a rejected result.
        await RequireAsync(context, tagId, requested, cancellationToken);

        if (!Definitions.TryGetValue(tagId, out RuntimeTagDescriptor? definition))
        {
            string error = $"Tag '{tagId}' does not exist.";
            await context.Sink.RejectedAsync(context, error, requested, cancellationToken);
            return TagWriteResult.Rejected(error);
        }

        if (!ValueConversionSemantics.TryConvert(value, definition.DataType, out object? converted, out ValueConversionFailure? failure))
        {
            await context.Sink.RejectedAsync(context, failure!.Message, requested, cancellationToken);
            return TagWriteResult.Rejected(failure.Message, failure);
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // ExpiresUtc is the apply time plus the duration; a null duration leaves the force in
        // place until it is released.
        var force = new TagForceState(tagId, converted, context.Actor.AuditName, now, duration is { } span ? now + span : null)
        {
            Actor = context.Actor,
            OperationId = context.OperationId
        };
        // The definition check above means SetForce finds the entry.
        TagSample sample = SetForce(tagId, force, duration);

        string? engineering = RuntimeCommandService.Describe(converted);
        // The confirmation text names the expiry, when there is one, in the round-trip O format.
        await context.Sink.ConfirmedAsync(context, requested, engineering, confirmedValue: sample.DisplayValue, quality: sample.Quality,
            result: force.ExpiresUtc is { } expires
                ? $"Tag '{tagId}' is forced to {sample.DisplayValue} until {expires:O}."
                : $"Tag '{tagId}' is forced to {sample.DisplayValue} until the force is released.",
            cancellationToken: cancellationToken);
        return TagWriteResult.Accepted(sample);
    }

    /// <summary>Releases a force; the tag returns to its source value.</summary>
    public async Task<TagWriteResult> ReleaseForceAsync(CommandContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        string tagId = context.ResourceId;
        CommandAuditHandle? handle = await context.Sink.BeginAsync(context, cancellationToken: cancellationToken);
        if (handle?.WriteAheadRecorded != true)
            return TagWriteResult.Rejected(handle?.WriteAheadFailure ?? "The release could not be recorded, so it was not applied.");
        // As in ForceAsync, authorization follows the write-ahead record, so a denied release is
        // audited too.
        await RequireAsync(context, tagId, null, cancellationToken);

        // A null operation id clears whichever force is on the tag, whoever applied it.
        TagSample? sample = ClearForce(tagId, null, out TagForceState? released);
        if (sample is null || released is null)
        {
            // Tells an unknown tag apart from a tag that exists but has no force.
            string error = Definitions.ContainsKey(tagId) ? $"Tag '{tagId}' is not forced." : $"Tag '{tagId}' does not exist.";
            await context.Sink.RejectedAsync(context, error, cancellationToken: cancellationToken);
            return TagWriteResult.Rejected(error);
        }

        await context.Sink.ConfirmedAsync(context, confirmedValue: sample.DisplayValue, quality: sample.Quality,
            result: $"The force of {released.User} on tag '{tagId}' was released; the tag shows its source value again.",
            cancellationToken: cancellationToken);
        return TagWriteResult.Accepted(sample);
    }

    /// <summary>
    /// Reports the denial to the sink and rethrows SecurityDeniedException when the actor lacks
    /// Control permission on the tag.
    /// </summary>
    private async Task RequireAsync(CommandContext context, string tagId, string? requested, CancellationToken cancellationToken)
    {
        try
        {
            _authorizer.Require(context.Actor, RuntimePermission.Control, SecurityResource.Tag(tagId));
        }
        catch (SecurityDeniedException denied)
        {
            await context.Sink.AuthorizationDeniedAsync(context, denied.Message, requested, cancellationToken);
            throw;
        }
    }

    private TagSample SetForce(string tagId, TagForceState force, TimeSpan? duration)
    {
        TagSample sample;
        Channel<TagSample>[] subscriptions;
        lock (_sync)
        {
            // Throws KeyNotFoundException for an unknown id; callers check Definitions first.
            Entry entry = _entries[tagId];
            entry.Force = force;
            // Replacing a timed force retires its timer and its count before the new one is set
            // up, keeping _timedForces equal to the number of live timers.
            if (entry.ForceTimer is not null)
                _timedForces--;
            entry.ForceTimer?.Dispose();
            if (duration is not null)
                _timedForces++;
            // One-shot timer: the infinite period makes it fire once after the lifetime, and its
            // callback runs the same expiry scan as the read methods.
            entry.ForceTimer = duration is { } lifetime
                ? new Timer(_ => ExpireDueForces(), null, lifetime, Timeout.InfiniteTimeSpan)
                : null;
            // The forced sample is Good quality and stamped with the force time, whatever the
            // quality of the source.
            sample = new TagSample(tagId, force.Value, TagQuality.Good, force.AppliedUtc, null, TagValueOrigin.Forced, IsForced: true);
            entry.Current = sample;
            // Copied under the lock so Notify can run outside it without the set changing
            // underneath.
            subscriptions = _subscriptions.ToArray();
        }

        // Notifying after the lock is released keeps work done by subscribers and event handlers
        // from holding up other tag updates.
        Notify(sample, subscriptions);
        return sample;
    }

    /// <returns>The effective sample after the release, or null when the tag was not forced (by that operation).</returns>
    private TagSample? ClearForce(string tagId, string? operationId, out TagForceState? released)
    {
        TagSample sample;
        Channel<TagSample>[] subscriptions;
        lock (_sync)
        {
            released = null;
            // With an operation id, only the force applied by that operation is cleared; a force
            // applied later by another operation is left in place.
            if (!_entries.TryGetValue(tagId, out Entry? entry) || entry.Force is null
                || (operationId is not null && entry.Force.OperationId != operationId))
                return null;
            released = entry.Force;
            entry.Force = null;
            if (entry.ForceTimer is not null)
                _timedForces--;
            entry.ForceTimer?.Dispose();
            entry.ForceTimer = null;
            // The tag returns to the last source sample, which may have arrived while it was
            // forced, restamped with the release time so readers see a fresh change.
            sample = entry.Source with { TimestampUtc = DateTimeOffset.UtcNow };
            entry.Current = sample;
            subscriptions = _subscriptions.ToArray();
        }

        Notify(sample, subscriptions);
        return sample;
    }

    /// <summary>Ends every force whose time is up, and audits each expiry under the operation that applied it.</summary>
    private void ExpireDueForces()
    {
        // Fast path: with no timed force outstanding, readers skip the lock and the scan.
        if (Volatile.Read(ref _timedForces) == 0)
            return;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        TagForceState[] due;
        lock (_sync)
        {
            // Due forces are collected under the lock and cleared one by one afterwards, because
            // ClearForce takes the lock and sends its own notification.
            due = _entries.Values
                .Select(entry => entry.Force)
                .OfType<TagForceState>()
                .Where(force => force.ExpiresUtc is { } expires && expires <= now)
                .ToArray();
        }

        foreach (TagForceState force in due)
        {
            // When the force has an operation id, passing it keeps a newer force on the same tag
            // from being cleared here; a null result means the force was already released or
            // replaced.
            TagSample? sample = ClearForce(force.TagId, force.OperationId, out TagForceState? released);
            // Expiry is audited only when the engine was given an audit sink and identity and the
            // force recorded its actor; otherwise the force is still cleared.
            if (sample is null || released is null || _audit is null || _identity is null || released.Actor is null)
                continue;
            // The release is audited as a ReleaseForce command under the original actor,
            // correlated with and parented to the operation that applied the force.
            CommandContext context = CommandContext.Create(CommandKind.ReleaseForce, released.Actor, released.TagId, _identity, _audit,
                correlationId: released.OperationId, parentOperationId: released.OperationId,
                resourceAddress: Definitions[released.TagId].Address);
            // Not awaited: the audit runs without holding up the timer or the read that triggered
            // the expiry.
            _ = AuditExpiryAsync(context, released, sample);
        }
    }

    private static async Task AuditExpiryAsync(CommandContext context, TagForceState released, TagSample sample)
    {
        try
        {
            // Same write-ahead rule as the interactive paths: the confirmation is written only
            // after the begin record was stored.
            CommandAuditHandle? handle = await context.Sink.BeginAsync(context, detail: "Force duration elapsed.");
            if (handle?.WriteAheadRecorded == true)
                await context.Sink.ConfirmedAsync(context, confirmedValue: sample.DisplayValue, quality: sample.Quality,
                    result: $"The force of {released.User} on tag '{released.TagId}' expired at {released.ExpiresUtc:O}.");
        }
        catch (Exception)
        {
            // The expiry itself has happened; the audit sink reports its own storage failures.
        }
    }

    private TagSample Apply(string tagId, TagSample source, Action<Entry> update)
    {
        TagSample effective;
        Channel<TagSample>[] subscriptions;
        bool changed;
        lock (_sync)
        {
            // A sample for an unknown tag is returned unchanged without being stored or notified.
            if (!_entries.TryGetValue(tagId, out Entry? entry))
                return source;
            // The update runs before the force check so diagnostics are kept even while the tag is
            // forced.
            update(entry);
            entry.Source = source;
            // While forced the new source is only remembered; the forced sample stays effective
            // and no notification is sent.
            if (entry.Force is not null)
                return entry.Current;
            TagSample previous = entry.Current;
            entry.Current = source;
            effective = source;
            // Notifies only when quality, display value or error differs, or when the previous
            // sample was forced or the initial one; e.g. the first Publish after start notifies
            // even with a null Unknown sample, but two Good readings of 5 in a row notify once.
            changed = previous.Quality != source.Quality || previous.DisplayValue != source.DisplayValue
                || previous.Error != source.Error || previous.IsForced || previous.Origin == TagValueOrigin.Initial;
            subscriptions = _subscriptions.ToArray();
        }

        if (changed)
            Notify(effective, subscriptions);
        return effective;
    }

    private void Notify(TagSample sample, Channel<TagSample>[] subscriptions)
    {
        // TryWrite on a DropOldest channel succeeds unless the subscription was completed, in
        // which case the sample is not delivered.
        foreach (Channel<TagSample> subscription in subscriptions)
            subscription.Writer.TryWrite(sample);
        // The event runs on the thread that changed the tag, after the channels were written.
        TagChanged?.Invoke(this, sample);
    }

    /// <summary>
    /// Per-tag state: Source is the latest driver or command sample and Current the effective one;
    /// they differ while a force is in effect and, after a release, by the release timestamp.
    /// </summary>
    private sealed class Entry(RuntimeTagDescriptor definition, TagSample initial)
    {
        public RuntimeTagDescriptor Definition { get; } = definition;
        public TagSample Source { get; set; } = initial;
        public TagSample Current { get; set; } = initial;
        public TagForceState? Force { get; set; }
        public Timer? ForceTimer { get; set; }
        public string? DecodedDisplayValue { get; set; }
        public string? RawValue { get; set; }
        public string? RawHex { get; set; }
        public TagWriteStatus? LastWrite { get; set; }

        /// <summary>
        /// Reports the effective value and error next to the error of the source, so a failing
        /// device stays visible while the tag is forced.
        /// </summary>
        public RuntimeTagState ToState() => new(
            Current.TagId,
            Current.Value,
            Current.DisplayValue,
            DecodedDisplayValue,
            RawValue,
            RawHex,
            Current.Quality,
            Force is not null,
            Force?.User,
            Current.TimestampUtc,
            Current.Error,
            Source.Error,
            LastWrite);
    }
}

/// <summary>A live feed of tag samples; disposing it ends the feed.</summary>
public sealed class TagSubscription : IDisposable
{
    /// <summary>
    /// Set to null by the first Dispose so the unsubscribe action runs once.
    /// </summary>
    private Action? _dispose;

    internal TagSubscription(ChannelReader<TagSample> reader, Action dispose)
    {
        Reader = reader;
        _dispose = dispose;
    }

    public ChannelReader<TagSample> Reader { get; }

    /// <summary>
    /// Interlocked.Exchange hands the action to only the first of repeated or concurrent calls.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}

/// <summary>The outcome of checking a write before anything is dispatched.</summary>
public sealed record TagWritePreparation(
    bool Success,
    string? Error,
    ValueConversionFailure? ConversionFailure,
    object? EngineeringValue,
    RuntimeTagDescriptor? Definition)
{
    /// <summary>
    /// A failed preparation carries no engineering value.
    /// </summary>
    internal static TagWritePreparation Failed(string error, ValueConversionFailure? failure = null, RuntimeTagDescriptor? definition = null)
        => new(false, error, failure, null, definition);
}
