namespace DrareTor.Studio.Services.Agent;

/// <summary>What one change-set entry did to its entity.</summary>
public enum AgentChangeKind
{
    Create,
    Update,
    Delete
}
