/*
 * A single audit entry as written to and read from the JSON-lines log; Now stamps it with the
 * current UTC time.
 */
namespace DrareTor.Runtime.Agent;

public sealed record AgentAuditRecord(
    DateTimeOffset TimestampUtc,
    string? CredentialId,
    string? CredentialName,
    string Action,
    string? Target,
    int StatusCode,
    string? Detail)
{
    public static AgentAuditRecord Now(
        string? credentialId,
        string? credentialName,
        string action,
        string? target,
        int statusCode,
        string? detail) =>
        new(DateTimeOffset.UtcNow, credentialId, credentialName, action, target, statusCode, detail);
}
