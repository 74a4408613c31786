/*
 * Turns tag samples into alarm states and keeps them, raises AlarmChanged on each transition, and
 * handles audited operator acknowledgement. Samples from the constructor's snapshot and from
 * TagChanged both go through Evaluate, which checks bad quality, low and high conditions through
 * SetCondition. Every read or replacement of _alarms happens under _sync, but events and
 * audit-sink calls run after the lock is released. AcknowledgeAsync records a write-ahead entry,
 * looks up the alarm, authorizes the actor, then re-checks and replaces the state under the lock
 * before it confirms.
 */
using System.Globalization;
using DrareTor.Security;

namespace DrareTor.Runtime.Core;

public sealed class AlarmEngine : IDisposable
{
    private readonly TagEngine _tags;
    private readonly SecurityAuthorizer _authorizer;
    private readonly object _sync = new();
    /// <summary>
    /// Keys have the form "tagId:condition", e.g. "Pump1:High". Entries are replaced with new
    /// records and never removed here, so cleared alarms stay visible in Snapshot.
    /// </summary>
    private readonly Dictionary<string, AlarmState> _alarms = new(StringComparer.Ordinal);

    public AlarmEngine(TagEngine tags, SecurityAuthorizer? authorizer = null)
    {
        _tags = tags;
        _authorizer = authorizer ?? new SecurityAuthorizer();
        // The handler is subscribed before the snapshot is walked so that a change arriving
        // meanwhile is not missed. Evaluating a sample twice is harmless because SetCondition acts
        // only on transitions.
        _tags.TagChanged += OnTagChanged;
        foreach (TagSample sample in tags.Snapshot())
        {
            Evaluate(sample);
        }
    }

    public event EventHandler<AlarmEvent>? AlarmChanged;

    public IReadOnlyList<AlarmState> Snapshot(bool activeOnly = false)
    {
        lock (_sync)
        {
            return _alarms.Values
                .Where(item => !activeOnly || item.IsActive)
                .OrderByDescending(item => item.ActivatedAtUtc)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public async Task<AlarmAcknowledgeOutcome> AcknowledgeAsync(
        CommandContext context, string alarmId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nothing is looked up, authorized or changed unless the sink confirms the write-ahead
        // record.
        if (!(await context.Sink.BeginAsync(context, cancellationToken: cancellationToken)).WriteAheadRecorded)
        {
            return AlarmAcknowledgeOutcome.NotRecorded;
        }

        AlarmState? snapshot;
        lock (_sync)
        {
            _alarms.TryGetValue(alarmId, out snapshot);
        }

        if (snapshot is null)
        {
            string message = $"Alarm '{alarmId}' does not exist.";
            await context.Sink.RejectedAsync(context, message, cancellationToken: cancellationToken);
            return AlarmAcknowledgeOutcome.NotFound;
        }

        // The tag's field address goes into the audit context when the definition is known.
        // WithResourceAddress keeps any address the caller already set.
        context = context.WithResourceAddress(_tags.Definitions.TryGetValue(snapshot.TagId, out DrareTor.ProjectPackaging.RuntimeTagDescriptor? tag)
            ? tag.Address
            : null);
        try
        {
            _authorizer.Require(
                context.Actor,
                RuntimePermission.AcknowledgeAlarm,
                SecurityResource.Tag(snapshot.TagId));
        }
        catch (SecurityDeniedException denial)
        {
            // The denial is audited first and then rethrown, so callers still see the exception.
            await context.Sink.AuthorizationDeniedAsync(context, denial.Message, cancellationToken: cancellationToken);
            throw;
        }

        AlarmState? alreadyAcknowledged = null;
        AlarmState? acknowledged;
        lock (_sync)
        {
            // The state is read again because the awaits above let other threads change it. A
            // missing entry leaves both locals null, which produces the "disappeared" message,
            // still reported as AlreadyAcknowledged.
            if (!_alarms.TryGetValue(alarmId, out AlarmState? existing) || existing.IsAcknowledged)
            {
                alreadyAcknowledged = existing;
                acknowledged = null;
            }
            else
            {
                // The with-copy keeps the active or cleared state and timestamps and changes only
                // the acknowledgement fields.
                acknowledged = existing with
                {
                    IsAcknowledged = true,
                    AcknowledgedBy = context.Actor.AuditName,
                    AcknowledgedAtUtc = DateTimeOffset.UtcNow
                };
                _alarms[alarmId] = acknowledged;
            }
        }

        if (alreadyAcknowledged is not null || acknowledged is null)
        {
            string message = alreadyAcknowledged is null
                ? $"Alarm '{alarmId}' disappeared while it was being acknowledged."
                : $"Alarm '{alarmId}' was already acknowledged by '{alreadyAcknowledged.AcknowledgedBy}'" +
                    (alreadyAcknowledged.AcknowledgedAtUtc is { } at ? $" at {at:O}" : string.Empty) + ".";
            await context.Sink.RejectedAsync(context, message, cancellationToken: cancellationToken);
            return AlarmAcknowledgeOutcome.AlreadyAcknowledged;
        }

        AlarmChanged?.Invoke(this, new AlarmEvent(
            AlarmTransition.Acknowledged,
            acknowledged,
            acknowledged.AcknowledgedAtUtc!.Value));
        await context.Sink.ConfirmedAsync(
            context,
            result: $"Alarm '{alarmId}' on tag '{acknowledged.TagId}' ({acknowledged.Condition}) was acknowledged; " +
                     $"it activated at {acknowledged.ActivatedAtUtc:O} and is " +
                     (acknowledged.IsActive ? "still active." : $"cleared at {acknowledged.ClearedAtUtc:O}."),
            confirmedValue: acknowledged.AcknowledgedBy,
            quality: null,
            deviceTimestampUtc: null,
            cancellationToken: cancellationToken);
        return AlarmAcknowledgeOutcome.Acknowledged;
    }

    private void OnTagChanged(object? sender, TagSample sample)
    {
        Evaluate(sample);
    }

    private void Evaluate(TagSample sample)
    {
        DrareTor.ProjectPackaging.RuntimeTagDescriptor descriptor = _tags.Definitions[sample.TagId];
        SetCondition(sample, AlarmCondition.BadQuality, sample.Quality == TagQuality.Bad, sample.TagId + " quality is bad");
        // Low and High are evaluated only for numeric values. A non-numeric sample leaves an
        // earlier High alarm active rather than clearing it.
        if (TryNumber(sample.Value, out double value))
        {
            // Limits are strict: with HighAlarm 80, a value of 80 is not in alarm and 80.1 is. A
            // null limit counts as inactive, so an active alarm for it clears.
            SetCondition(sample, AlarmCondition.Low, descriptor.LowAlarm is { } low && value < low, $"{sample.TagId} is below {descriptor.LowAlarm}");
            SetCondition(sample, AlarmCondition.High, descriptor.HighAlarm is { } high && value > high, $"{sample.TagId} is above {descriptor.HighAlarm}");
        }
    }

    private void SetCondition(TagSample sample, AlarmCondition condition, bool active, string message)
    {
        string id = $"{sample.TagId}:{condition}";
        AlarmEvent? changed = null;
        lock (_sync)
        {
            _alarms.TryGetValue(id, out AlarmState? existing);
            // A new activation builds a fresh state with IsAcknowledged false. A cleared,
            // acknowledged alarm that trips again therefore needs acknowledging anew.
            if (active && existing?.IsActive != true)
            {
                AlarmState state = new(
                    id,
                    sample.TagId,
                    condition,
                    message,
                    sample.TimestampUtc,
                    true,
                    false);
                _alarms[id] = state;
                changed = new AlarmEvent(AlarmTransition.Activated, state, sample.TimestampUtc);
            }
            else if (!active && existing?.IsActive == true)
            {
                AlarmState cleared = existing with
                {
                    IsActive = false,
                    ClearedAtUtc = sample.TimestampUtc
                };
                _alarms[id] = cleared;
                changed = new AlarmEvent(AlarmTransition.Cleared, cleared, sample.TimestampUtc);
            }
        }

        if (changed is not null)
        {
            AlarmChanged?.Invoke(this, changed);
        }
    }

    private static bool TryNumber(object? value, out double number)
    {
        try
        {
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return value is not null && double.IsFinite(number);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            number = 0;
            return false;
        }
    }

    public void Dispose()
    {
        // After this, new tag changes no longer update alarms, but the stored states and Snapshot
        // remain readable.
        _tags.TagChanged -= OnTagChanged;
    }
}
