using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Mutations flow through a change set attached to the open editable context.
/// </summary>
public interface IProjectCommandService
{
    bool IsProjectOpen { get; }
    string? ProjectId { get; }
    string? ProjectPath { get; }
    string? RevisionToken { get; }
    MetaProject? Project { get; }
    /// <summary>
    /// Returns the project associated with the given change set.
    /// </summary>
    MetaProject? ProjectFor(string changeSetId);

    IReadOnlyList<AgentChangeSet> ChangeSets { get; }
    AgentChangeSet BeginChangeSet(string sessionId, string description);
    AgentChangeSet? FindChangeSet(string changeSetId);
    bool TryApplyOperation(string changeSetId, AgentOperation operation, out string error, out AgentChangeEntry? entry);
    Task<AgentValidationReport> ValidateChangeSetAsync(string changeSetId, CancellationToken cancellationToken = default);
    bool SubmitChangeSet(string changeSetId, out string error);
    bool RejectChangeSet(string changeSetId, string reason, out string error);
    /// <summary>
    /// Explicit boundary used when a user presses Apply. Callers must surface blocking diagnostics.
    /// </summary>
    Task<ApplyAgentChangeSetResult> ApplyChangeSetAsync(string changeSetId, string appliedBy, CancellationToken cancellationToken = default);
    Task<bool> RevertChangeSetAsync(string changeSetId, CancellationToken cancellationToken = default);
    Task<AgentBuildResult> BuildAsync(string changeSetId, CancellationToken cancellationToken = default);
}
