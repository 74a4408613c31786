namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One object an agent command removes, and the screen, component or
/// faceplate it belonged to.
/// </summary>
public sealed record AgentDeletion(
    string Type,
    string Id,
    string? ScreenId = null,
    string? ComponentId = null,
    string? FaceplateId = null);
