using System.Text.Json;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// A thin facade over the project agent tool service that marshals every call
/// onto the Studio thread. Marshalling here makes the thread contract
/// impossible to forget at any call site, including ones added later.
/// </summary>
public sealed class MarshalledAgentToolService : IProjectAgentToolService
{
    private readonly IProjectAgentToolService _inner;
    private readonly IStudioThread _thread;

    public MarshalledAgentToolService(IProjectAgentToolService inner, IStudioThread thread)
    {
        _inner = inner;
        _thread = thread;
    }

    public IReadOnlyList<ProjectAgentTool> Tools => _inner.Tools;

    public async Task<ProjectAgentToolResult> InvokeAsync(
        string? sessionId,
        string toolName,
        JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        return await await _thread.InvokeAsync(() => _inner.InvokeAsync(sessionId, toolName, arguments, cancellationToken));
    }
}
