/*
 * Immutable records hold an alarm's state and pair it with timestamped transitions.
 */
namespace DrareTor.Runtime.Core;

/// <summary>
/// Clearing and acknowledgement fields default to null when omitted.
/// </summary>
public sealed record AlarmState(
    string Id,
    string TagId,
    AlarmCondition Condition,
    string Message,
    DateTimeOffset ActivatedAtUtc,
    bool IsActive,
    bool IsAcknowledged,
    DateTimeOffset? ClearedAtUtc = null,
    string? AcknowledgedBy = null,
    DateTimeOffset? AcknowledgedAtUtc = null);

public sealed record AlarmEvent(AlarmTransition Transition, AlarmState Alarm, DateTimeOffset TimestampUtc);
