/*
 * Holds the state of one agent session: identity fixed at creation, a project binding that can
 * change, and activity counters. CountToolCall increments the call count and refreshes
 * LastActivityUtc, and ToView copies the current values into an AgentSessionView.
 */
using System;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One agent server process's session, bound to the open project.
/// </summary>
public sealed class AgentSession
{
    public required string SessionId { get; init; }
    public required string Token { get; init; }
    public required string ClientName { get; init; }
    public required string Protocol { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string ProjectId { get; set; } = string.Empty;
    public string ContextToken { get; set; } = string.Empty;
    public string? WorkspaceRoot { get; set; }
    /// <summary>
    /// Changes only through CountToolCall.
    /// </summary>
    public long ToolCallCount { get; private set; }
    public DateTimeOffset LastActivityUtc { get; private set; } = DateTimeOffset.UtcNow;
    public string? ActiveChangeSetId { get; set; }

    public void RecordActivity() => LastActivityUtc = DateTimeOffset.UtcNow;

    public void CountToolCall()
    {
        ToolCallCount++;
        RecordActivity();
    }

    /// <summary>
    /// Takes a snapshot, so later activity does not update a view already taken.
    /// </summary>
    public AgentSessionView ToView()
        => new(SessionId, ClientName, Protocol, StartedAtUtc, ProjectId, ToolCallCount,
            LastActivityUtc, ActiveChangeSetId, ContextToken, WorkspaceRoot);
}
