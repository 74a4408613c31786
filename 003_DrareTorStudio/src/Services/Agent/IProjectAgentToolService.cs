using System.Text.Json;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The agent tool surface the bridge serves: the catalogue and one call per tool.
/// </summary>
public interface IProjectAgentToolService
{
    /// <summary>The tools offered, in catalogue order.</summary>
    IReadOnlyList<ProjectAgentTool> Tools { get; }

    /// <summary>Runs one tool for a session with its JSON arguments.</summary>
    Task<ProjectAgentToolResult> InvokeAsync(string? sessionId, string toolName, JsonElement arguments, CancellationToken cancellationToken = default);
}
