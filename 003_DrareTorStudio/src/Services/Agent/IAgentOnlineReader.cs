namespace DrareTor.Studio.Services.Agent;

/// <summary>Reads the live runtime values of tags for the agent's ReadTags tool.</summary>
public interface IAgentOnlineReader
{
    Task<AgentOnlineSnapshot> ReadAsync(IReadOnlyList<string> tagIds, CancellationToken cancellationToken = default);
}
