namespace DrareTor.Studio.Services.Agent;

/// <summary>Prepares the agent workspace (marker, contract document, context) of an open project.</summary>
public interface IAgentWorkspacePreparer
{
    AgentWorkspacePreparation Prepare(string projectId, string projectFilePath, string displayName, bool force = false);
}
