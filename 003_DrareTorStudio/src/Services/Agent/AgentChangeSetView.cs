namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The read-only projection of an agent change set the agent itself sees. It carries the
/// validation report (the agent's own debugging information), but it is a separate type
/// from <see cref="AgentChangeSet"/> so that anything the agent receives is a deliberate
/// copy and never the live object — callers cannot mutate the change set the system of
/// record is built from.
/// </summary>
public sealed record AgentChangeSetView(
    string Id,
    string State,
    string Description,
    DateTimeOffset CreatedAtUtc,
    string Summary,
    int OperationCount,
    AgentValidationReport Validation,
    IReadOnlyList<AgentChangeEntry> Entries)
{
    /// <summary>The reason the change set failed, when it did.</summary>
    public string? FailureReason { get; init; }

    /// <summary>How far the apply got before it was rolled back, when it was.</summary>
    public int? CompletedOperations { get; init; }

    /// <summary>Apply/reload diagnostics copied from the change set.</summary>
    public IReadOnlyList<ProjectAgentDiagnostic> ApplyDiagnostics { get; init; } =
        Array.Empty<ProjectAgentDiagnostic>();
}
