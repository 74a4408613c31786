namespace DrareTor.Security;

/// <summary>
/// Where security events are journaled (the runtime writes them to its audit store).
/// </summary>
public interface ISecurityAuditSink
{
    /// <summary>Records one security event.</summary>
    ValueTask RecordAsync(SecurityAuditEvent securityEvent, CancellationToken cancellationToken = default);
}
