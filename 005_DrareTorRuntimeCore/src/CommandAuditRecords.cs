/*
 * Defines two immutable audit records: one describing a command against a resource, and a handle
 * reporting whether a write-ahead entry was recorded.
 */
namespace DrareTor.Runtime.Core;

/// <summary>
/// Parameters from RequestedValue onward default to null, so callers may pass only the identity and
/// context fields; record equality compares every field.
/// </summary>
public sealed record CommandAuditRecord(
    long Sequence,
    string OperationId,
    DateTimeOffset TimestampUtc,
    CommandStatus Status,
    CommandKind Kind,
    string? ActorId,
    string? ActorName,
    string? ActorSessionId,
    string? Client,
    string ResourceKind,
    string ResourceId,
    string? CorrelationId,
    string? ParentOperationId,
    string? RuntimeInstanceId,
    string? RuntimeVersion,
    string? ProjectId,
    string? ProjectSha256,
    string? RequestedValue = null,
    string? EngineeringValue = null,
    string? RawValue = null,
    string? ConfirmedValue = null,
    TagQuality? Quality = null,
    string? Result = null,
    string? Error = null,
    string? Detail = null,
    string? ResourceAddress = null,
    string? ProjectSchemaVersion = null,
    string? WrittenRaw = null,
    string? RawHex = null,
    DateTimeOffset? DeviceTimestampUtc = null);

/// <summary>
/// WriteAheadFailure defaults to null and is set separately from WriteAheadRecorded.
/// </summary>
public sealed record CommandAuditHandle(
    string OperationId,
    bool WriteAheadRecorded,
    string? WriteAheadFailure = null);
