namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The discovery record a running bridge publishes (<c>bridge.&lt;instance&gt;.json</c>): where it
/// listens, the secret a connector opens a session with, and the project it serves. The
/// connector (DrareTor.Agent.Connector's <c>BridgeRecord</c>) reads the same JSON.
/// </summary>
public sealed record AgentBridgeRecord(
    string InstanceId,
    int ProcessId,
    string Endpoint,
    string Secret,
    string ProjectId,
    string ProjectPath,
    string ContextToken,
    DateTimeOffset StartedAtUtc,
    string? WorkspaceRoot = null);
