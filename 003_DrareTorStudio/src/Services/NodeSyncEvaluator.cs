using System;

namespace DrareTor.Studio.Services;

/// <summary>
/// Everything the evaluator needs to decide one node's state. Desired values are what the Deployment
/// Targets panel carries; actual values are what the node reported. A desired value that is absent or
/// empty is simply not compared.
/// </summary>
public sealed record NodeSyncInputs(
    bool AgentOnline,
    bool? EngineInstalled,
    string? ActualRuntimeIdentifier,
    string? DesiredRuntimeIdentifier,
    string? ActualProjectId,
    string? DesiredProjectId,
    string? ActualPackageSha256,
    string? DesiredPackageSha256,
    bool RuntimeRunning,
    string? LastError);

/// <summary>
/// The state of one node against its target, with a reason the operator can act on rather than a bare code.
/// </summary>
public sealed record NodeSyncResult(NodeSyncState State, string Reason)
{
    /// <summary>
    /// The state as a fixed phrase. The word tells the operator what to do; the reason carries the detail,
    /// and the panel shows both.
    /// </summary>
    public string Text => State switch
    {
        NodeSyncState.InSync => "In sync",
        NodeSyncState.NotInstalled => "Agent not installed",
        NodeSyncState.EngineOutOfDate => "Engine out of date",
        NodeSyncState.ProjectOutOfDate => "Project out of date",
        NodeSyncState.Failed => "Failed",
        _ => "Unknown",
    };
}

/// <summary>
/// Decides a node's state from what was deployed there and what is expected to be there. Pure: no clock,
/// no I/O, no shared state.
///
/// The order is the point. A node that has never been seen is Unknown, because no comparison can be made;
/// calling it out of date would send the operator to upgrade something that simply has not been looked at.
/// </summary>
public static class NodeSyncEvaluator
{
    public static NodeSyncResult Evaluate(NodeSyncInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        if (!inputs.AgentOnline)
        {
            return inputs.EngineInstalled switch
            {
                false => new NodeSyncResult(NodeSyncState.NotInstalled, "The DrareTor Agent is not installed on this node yet."),
                true => new NodeSyncResult(NodeSyncState.Failed, string.IsNullOrEmpty(inputs.LastError)
                    ? "The Agent is installed but did not answer."
                    : $"The Agent is installed but did not answer: {inputs.LastError}"),
                _ => new NodeSyncResult(NodeSyncState.Unknown, "The node has not been reached yet, so its state is unknown."),
            };
        }

        // The node answered but the operation itself failed; that is worth showing before any comparison.
        if (!string.IsNullOrEmpty(inputs.LastError))
        {
            return new NodeSyncResult(NodeSyncState.Failed, inputs.LastError);
        }

        if (!string.IsNullOrEmpty(inputs.DesiredRuntimeIdentifier) &&
            !string.IsNullOrEmpty(inputs.ActualRuntimeIdentifier) &&
            !string.Equals(inputs.DesiredRuntimeIdentifier, inputs.ActualRuntimeIdentifier, StringComparison.OrdinalIgnoreCase))
        {
            return new NodeSyncResult(
                NodeSyncState.EngineOutOfDate,
                $"The node runs {inputs.ActualRuntimeIdentifier} while this target is configured for {inputs.DesiredRuntimeIdentifier}.");
        }

        if (!string.IsNullOrEmpty(inputs.DesiredProjectId) &&
            !string.Equals(inputs.DesiredProjectId, inputs.ActualProjectId, StringComparison.Ordinal))
        {
            return new NodeSyncResult(
                NodeSyncState.ProjectOutOfDate,
                string.IsNullOrEmpty(inputs.ActualProjectId)
                    ? $"The node does not serve project '{inputs.DesiredProjectId}' yet."
                    : $"The node serves project '{inputs.ActualProjectId}' while '{inputs.DesiredProjectId}' is open here.");
        }

        if (!string.IsNullOrEmpty(inputs.DesiredPackageSha256) &&
            !string.Equals(inputs.DesiredPackageSha256, inputs.ActualPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            return new NodeSyncResult(NodeSyncState.ProjectOutOfDate, "The package on the node differs from the package built here.");
        }

        if (!inputs.RuntimeRunning)
        {
            return new NodeSyncResult(
                NodeSyncState.ProjectOutOfDate,
                "The expected release is deployed but the Runtime is not running, so the node serves nothing.");
        }

        return new NodeSyncResult(NodeSyncState.InSync, "The node runs the expected engine and serves the expected package.");
    }
}
