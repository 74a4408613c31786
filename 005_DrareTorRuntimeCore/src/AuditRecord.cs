namespace DrareTor.Runtime.Core;

/// <summary>One row of the audit_log: security events, command index entries and Runtime start/stop markers.</summary>
public sealed record AuditRecord(
    DateTimeOffset TimestampUtc,
    string? User,
    string Action,
    string Target,
    string? Detail);
