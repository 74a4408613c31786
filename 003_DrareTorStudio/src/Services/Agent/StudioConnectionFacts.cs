using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Inputs the Studio status panel needs about the open project and the context that the
/// agent should understand before the user submits a prompt.
/// </summary>
/// <remarks>
/// This is plain data rather than a reference to <see cref="MainViewModel"/>, so the
/// status panel can be told exactly what it depends on: faking a whole project model to
/// exercise one line of text would be both heavier and more fragile than naming the facts.
/// </remarks>
public sealed record StudioConnectionFacts(
    bool ProjectOpen,
    string? ProjectId,
    string? ProjectFilePath,
    string ContextToken,
    string? AiWorkspaceRoot = null,
    bool AiWorkspaceReady = false,
    string? AiWorkspaceError = null)
{
    /// <summary>The folder the open project lives in, absent until a project is open.</summary>
    public string? ProjectDirectory => CodexLaunchService.ResolveProjectDirectory(ProjectFilePath);
}
