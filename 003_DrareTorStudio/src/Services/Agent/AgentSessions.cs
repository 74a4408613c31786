using System.Security.Cryptography;

namespace DrareTor.Studio.Services.Agent;

/// <summary>What we know about one connected agent.</summary>
public sealed record AgentSessionView(
    string SessionId,
    string ClientName,
    string Protocol,
    DateTimeOffset StartedAtUtc,
    string? ProjectId,
    long ToolCallCount,
    DateTimeOffset LastActivityUtc,
    string? ActiveChangeSetId,
    string ContextToken,
    string? WorkspaceRoot = null);

/// <summary>
/// Tracks who is connected to the agent API and how much they have done.
///
/// This is bookkeeping, not access control.
/// </summary>
public sealed class AgentSessionRegistry
{
    private readonly Dictionary<string, AgentSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>Start a session and return it, token included.</summary>
    /// <param name="token">Reuse an existing session token. If it is not
    /// supplied a fresh one is minted.</param>
    public AgentSession Open(
        string? clientName,
        string protocol,
        string? projectId,
        string? token = null,
        string? contextToken = null,
        string? workspaceRoot = null)
    {
        var session = new AgentSession
        {
            SessionId = "sess_" + Guid.NewGuid().ToString("N")[..12],
            Token = token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            ClientName = string.IsNullOrWhiteSpace(clientName) ? "unknown" : clientName!.Trim(),
            Protocol = string.IsNullOrWhiteSpace(protocol) ? "unknown" : protocol.Trim(),
            ProjectId = projectId,
            ContextToken = contextToken ?? string.Empty,
            // Broker-supplied context. Canonical so the "is this path ours"
            // check behaves the same whatever spelling arrived.
            WorkspaceRoot = DrareTor.Agent.Contracts.AgentWorkspacePath.Canonicalize(workspaceRoot),
        };

        _sessions[session.SessionId] = session;
        return session;
    }

    public AgentSession? Find(string sessionId)
        => _sessions.TryGetValue(sessionId, out var session) ? session : null;

    /// <summary>
    /// Resolve the session a presented token belongs to, or null.
    /// </summary>
    public AgentSession? Authenticate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        return _sessions.Values.FirstOrDefault(session =>
            string.Equals(session.Token, token, StringComparison.Ordinal));
    }

    public IReadOnlyList<AgentSessionView> Snapshot() =>
        _sessions.Values
            .OrderByDescending(session => session.LastActivityUtc)
            .Select(session => session.ToView())
            .ToArray();

    public bool Close(string sessionId) => _sessions.Remove(sessionId);

    public int CloseAll()
    {
        var count = _sessions.Count;
        _sessions.Clear();
        return count;
    }

    /// <summary>
    /// Drop a project binding when its change set ends. Sessions stay — the
    /// agent still holds a valid token and may start another change set.
    /// </summary>
    public void InvalidateProjectBinding(string projectId)
    {
        foreach (var session in _sessions.Values.Where(session => session.ProjectId == projectId))
            session.ActiveChangeSetId = null;
    }
}
