namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The inputs the chip is computed from.
/// </summary>
/// <param name="ProjectOpen">A project is open.</param>
/// <param name="BridgeServing">The bridge endpoint is serving.</param>
/// <param name="ClientConnected">A client has connected to the bridge.</param>
/// <param name="NeedsAttention">Something needs the engineer's attention.</param>
/// <param name="AttentionMessage">Why, when something is wrong.</param>
/// <param name="LastToolCallUtc">When an AI last executed an MCP tool.</param>
public sealed record AiActivitySignals(
    bool ProjectOpen,
    bool BridgeServing,
    bool ClientConnected,
    bool NeedsAttention,
    string? AttentionMessage,
    DateTimeOffset? LastToolCallUtc = null);
