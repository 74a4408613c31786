/*
 * Bundles optional criteria for querying command audit entries: a time window, actor, identifiers,
 * kind, status, and a result cap.
 */
namespace DrareTor.Runtime.Core;
/// <summary>
/// Every filter defaults to null and Limit defaults to 500, so callers set only the fields they
/// need.
/// </summary>
public sealed record CommandAuditQuery(
    DateTimeOffset? FromUtc = null, DateTimeOffset? ToUtc = null,
    string? Actor = null, string? OperationId = null, string? ResourceId = null,
    CommandKind? Kind = null, CommandStatus? Status = null, string? CorrelationId = null,
    int Limit = 500);
