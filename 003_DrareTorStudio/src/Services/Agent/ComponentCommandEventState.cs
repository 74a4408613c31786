/*
 * Immutable record describing one node event's bound command, forwarding flag and enabled state.
 */
namespace DrareTor.Studio.Services.Agent;

public sealed record ComponentCommandEventState(
    string NodeId,
    string NodeKind,
    string Event,
    string Command,
    bool Forward,
    string ActionId,
    bool Enabled);
