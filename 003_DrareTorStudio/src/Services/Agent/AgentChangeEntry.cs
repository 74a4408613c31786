namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One operation of a change set as the reviewer sees it: what it did, to which entity,
/// and the text before and after.
/// </summary>
public sealed record AgentChangeEntry(
    int Index,
    AgentChangeKind Kind,
    string EntityType,
    string? EntityId,
    string Title,
    string? Before,
    string? After,
    string? Tool);
