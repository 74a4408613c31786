using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// A stateful change set: the ordered operations one MCP proposal turns into, how
/// their validation stands, and where it is in its lifecycle.
/// </summary>
public sealed record AgentChangeSet
{
    /// <summary>The change set's id.</summary>
    public required string Id { get; init; }

    /// <summary>The agent session that owns it.</summary>
    public required string SessionId { get; init; }

    /// <summary>What the change does, as the agent described it.</summary>
    public required string Description { get; init; }

    /// <summary>When the change set was opened (UTC).</summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Where the change set is in its lifecycle.</summary>
    public AgentChangeState State { get; set; }

    // ---- project identity

    /// <summary>The identity of the project the change set was opened for — its
    /// realpathed project-root directory (<c>ProjectLayoutReader.GetProjectFullPath</c>),
    /// the same string the studio's loaded-project path holds. A change set
    /// is bound to one loaded project: every apply check confirms this still
    /// matches the loaded project's root, so a change set drafted for one project
    /// can never apply to a freshly loaded <em>other</em> project.</summary>
    public string ProjectId { get; init; } = string.Empty;

    /// <summary>The project's revision token when the change set was
    /// opened. Stamped alongside <see cref="ProjectId"/>; an empty value means "not
    /// recorded" (an old record), which skips only this <em>exact</em> caller-view
    /// equality check — the root-identity and entry-fingerprint checks still apply.</summary>
    public string RevisionToken { get; init; } = string.Empty;

    /// <summary>The loaded project's full agent context identity, including active
    /// layout-documents catalogue state when that document is present.</summary>
    public string ProjectContextToken { get; init; }

    /// <summary>
    /// The DrareTor layout project path, when the change set was opened for a
    /// native project layout.
    /// </summary>
    public string ProjectPath { get; init; } = string.Empty;

    /// <summary>The dedicated project workspace filesystem revision this change set
    /// was drafted against. A zero value means the change set predates this guard.</summary>
    public long BaseWorkspaceRevision { get; init; }

    /// <summary>
    /// The hash of the <see cref="Operations"/> list exactly as validation
    /// accepted it.
    /// </summary>
    public string? ValidatedOperationsHash { get; set; }

    /// <summary>The reason the change set failed (atomic-apply rollback, a persist
    /// failure after the apply), when it did.</summary>
    public string? FailureReason { get; set; }

    /// <summary>How far the atomic apply got before it failed.</summary>
    public int? CompletedOperations { get; set; }

    /// <summary>
    /// Read-only diagnostics surfaced while applying or reloading this change set.
    /// These are not committed to the project.
    /// </summary>
    public IReadOnlyList<ProjectAgentDiagnostic> ApplyDiagnostics { get; set; } = [];

    // ---- content

    /// <summary>The ordered operations.</summary>
    public List<AgentOperation> Operations { get; init; } = [];

    /// <summary>One entry per operation — what it did and what it replaced.</summary>
    public List<AgentChangeEntry> Entries { get; init; } = [];

    /// <summary>The validation report.</summary>
    public AgentValidationReport Validation { get; set; } = AgentValidationReport.NotValidated;

    /// <summary>Who applied the change set, when it did.</summary>
    public string? AppliedBy { get; set; }

    /// <summary>When the change set was applied, when it was (UTC).</summary>
    public DateTimeOffset? AppliedAtUtc { get; set; }

    /// <summary>The reason the change set was rejected, when it was.</summary>
    public string? RejectedReason { get; set; }

    /// <summary>The client identifier supplied at submission time, for the audit.</summary>
    public string? AgentClient { get; set; }

    /// <summary>The MCP client's summary of intent, for human review.</summary>
    public string? SubmissionSummary { get; set; }

    /// <summary>Where the tool ran — e.g. <c>workspace-copy-no-runtime</c> for a
    /// stdio-MCP run (a copy of the project, no compile, no target).</summary>
    public IReadOnlyList<string> Limitations { get; set; } = [];

    /// <summary>What the tool reported about itself — structured, so Studio
    /// displays rather than guesses.</summary>
    public AgentChangeSetEvidence Evidence { get; set; } = new();

    /// <summary>A one-line summary of the change set.</summary>
    [JsonIgnore]
    public string Summary =>
        $"{Entries.Count(item => item.Kind == AgentChangeKind.Create)} created, " +
        $"{Entries.Count(item => item.Kind == AgentChangeKind.Update)} updated, " +
        $"{Entries.Count(item => item.Kind == AgentChangeKind.Delete)} deleted" +
        (Validation.IsValid ? string.Empty : $", {Validation.ErrorCount} error(s)");
}

/// <summary>
/// What the MCP tool reported about itself — and therefore what Studio can
/// show when labelling the change set in its review window.
/// </summary>
public sealed class AgentChangeSetEvidence
{
    /// <summary>Whether the tool ran layout analysis on the operation set.</summary>
    public bool LayoutAnalysed { get; set; }

    /// <summary>Whether the tool attempted to render a preview.</summary>
    public bool PreviewRendered { get; set; }

    /// <summary>Whether the tool attempted a live read of the runtime at submission
    /// time.</summary>
    public bool RuntimeReadAttempted { get; set; }

    /// <summary>Whether the tool reported the runtime as running at submission
    /// time.</summary>
    public bool RuntimeWasRunning { get; set; }
}
