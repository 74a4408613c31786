/*
 * Prepare first resolves the workspace folder from the project file path, then makes sure the
 * instructions document is in place, and finally writes the project context together with the
 * instructions version. A failure at any step stops the run and returns a result that names the
 * folder when it is known. Both write steps return errors through out parameters rather than
 * throwing.
 */
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

public sealed record AgentWorkspacePreparation(
    bool Success,
    string WorkspaceRoot,
    bool ContextWritten,
    bool InstructionsWritten,
    string? Error)
{
    /// <summary>
    /// A null root becomes an empty string, and a failed result never claims that either file was
    /// written.
    /// </summary>
    public static AgentWorkspacePreparation Failed(string? workspaceRoot, string error)
        => new(false, workspaceRoot ?? string.Empty, false, false, error);
}

/// <summary>
/// Studio's entry point that idempotently prepares a project's agent workspace: the
/// ownership marker, the contract document and the volatile context.
/// </summary>
public sealed class AgentWorkspacePreparer : IAgentWorkspacePreparer
{
    public AgentWorkspacePreparation Prepare(
        string projectId, string projectFilePath, string displayName, bool force = false)
    {
        var root = AgentWorkspacePath.RootOfProjectFile(projectFilePath);
        if (root is null)
            return AgentWorkspacePreparation.Failed(
                null, "The folder of the open project could not be determined.");

        // The marker is read before anything is written, so its InstructionsVersion reflects the
        // earlier state and serves as the fallback below.
        var marker = AgentProjectWorkspace.Read(root);
        if (!AgentInstructions.TryEnsure(
                root, force, out var instructionsError, out var instructionsWritten))
            return new AgentWorkspacePreparation(false, root, false, false, instructionsError);

        var instructionsPath = Path.Combine(root, "AGENTS.md");
        // If AGENTS.md exists and contains the block, the version is 2. A missing file passes null
        // to HasBlock. Otherwise the version comes from the earlier marker, or is 0 when there is
        // no marker.
        var instructionsVersion = AgentInstructions.HasBlock(
            File.Exists(instructionsPath)
                ? File.ReadAllText(instructionsPath)
                : null)
            ? 2
            : marker?.InstructionsVersion ?? 0;

        if (!AgentProjectWorkspace.TryWrite(
                root, projectId, projectFilePath, displayName,
                out var contextError,
                instructionsVersion))
            return AgentWorkspacePreparation.Failed(root, contextError);

        // On success ContextWritten is always true, and InstructionsWritten is whatever TryEnsure
        // reported.
        return new AgentWorkspacePreparation(true, root, true, instructionsWritten, null);
    }
}
