namespace DrareTor.Runtime.Core;

/// <summary>A command audit record as <c>/api/audit/operations</c> returns it: statuses, kinds and qualities by name.</summary>
public sealed record CommandAuditView(
    long Sequence,
    string OperationId,
    DateTimeOffset TimestampUtc,
    string Status,
    string Kind,
    string? ActorId,
    string? ActorName,
    string? ActorSessionId,
    string? Client,
    string ResourceKind,
    string ResourceId,
    string? ResourceAddress,
    string? CorrelationId,
    string? ParentOperationId,
    string? RuntimeInstanceId,
    string? RuntimeVersion,
    string? ProjectId,
    string? ProjectSha256,
    string? ProjectSchemaVersion,
    string? RequestedValue,
    string? EngineeringValue,
    string? WrittenRaw,
    string? RawValue,
    string? RawHex,
    string? ConfirmedValue,
    string? Quality,
    DateTimeOffset? DeviceTimestampUtc,
    string? Result,
    string? Error,
    string? Detail)
{
    public static CommandAuditView From(CommandAuditRecord record) => new(
        record.Sequence, record.OperationId, record.TimestampUtc, record.Status.ToString(), record.Kind.ToString(),
        record.ActorId, record.ActorName, record.ActorSessionId, record.Client, record.ResourceKind, record.ResourceId,
        record.ResourceAddress, record.CorrelationId, record.ParentOperationId, record.RuntimeInstanceId, record.RuntimeVersion,
        record.ProjectId, record.ProjectSha256, record.ProjectSchemaVersion, record.RequestedValue, record.EngineeringValue,
        record.WrittenRaw, record.RawValue, record.RawHex, record.ConfirmedValue, record.Quality?.ToString(),
        record.DeviceTimestampUtc, record.Result, record.Error, record.Detail);
}
