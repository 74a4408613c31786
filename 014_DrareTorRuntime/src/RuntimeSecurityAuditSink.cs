using DrareTor.Runtime.Core;
using DrareTor.Security;

namespace DrareTor.Runtime;

/// <summary>Writes security events into the runtime audit store.</summary>
public sealed class RuntimeSecurityAuditSink : ISecurityAuditSink
{
    private readonly SqliteRuntimeStore _store;

    /// <summary>Creates a sink backed by the given runtime store.</summary>
    public RuntimeSecurityAuditSink(SqliteRuntimeStore store)
    {
        _store = store;
    }

    /// <summary>Records one security event; storage failures are ignored.</summary>
    public async ValueTask RecordAsync(
        SecurityAuditEvent securityEvent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _store.RecordAuditAsync(
                new AuditRecord(
                    securityEvent.TimestampUtc,
                    securityEvent.User,
                    securityEvent.Action,
                    securityEvent.Target,
                    securityEvent.Detail),
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }
}
