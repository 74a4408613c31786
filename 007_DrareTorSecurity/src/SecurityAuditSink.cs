namespace DrareTor.Security;

/// <summary>
/// One entry in the security journal: a verifiable history of who changed what.
/// </summary>
public sealed record SecurityAuditEvent(
    DateTimeOffset TimestampUtc,
    string User,
    string Action,
    string Target,
    string Detail);

/// <summary>
/// The no-op audit sink; the default when no journal transport is wired in.
/// </summary>
public sealed class NullSecurityAuditSink : ISecurityAuditSink
{
    /// <summary>
    /// The shared no-op instance.
    /// </summary>
    public static NullSecurityAuditSink Instance { get; } = new();

    /// <inheritdoc />
    public ValueTask RecordAsync(SecurityAuditEvent securityEvent, CancellationToken cancellationToken = default)
    {
        return ValueTask.CompletedTask;
    }
}
