/*
 * ChangeSetReview is an immutable snapshot of an agent change set, built for review. The totals,
 * the changed-group list and the flags are recomputed from Entities, Risk and Verification on
 * every access, not stored. Progress turns State, OperationCount and the verification flags into a
 * fixed strip of stages.
 */
namespace DrareTor.Studio.Services.Agent;

public sealed record ChangeSetReview(
    string ChangeSetId,
    string ProjectId,
    string AgentClient,
    string AgentTask,
    IReadOnlyList<string> AgentLimitations,
    DateTimeOffset CreatedAtUtc,
    AgentChangeState State,
    IReadOnlyList<ChangeSetEntityGroup> Entities,
    IReadOnlyList<ChangeSetFieldChange> FieldChanges,
    IReadOnlyList<ChangeSetCommandChange> CommandChanges,
    ChangeSetRisk Risk,
    ChangeSetVerification Verification,
    int OperationCount,
    int EntryCount)
{
    /// <summary>
    /// Each total sums over all groups. With an empty Entities list every total is 0 and HasChanges
    /// is false.
    /// </summary>
    public int Created => Entities.Sum(group => group.Created);
    public int Updated => Entities.Sum(group => group.Updated);
    public int Deleted => Entities.Sum(group => group.Deleted);
    public bool HasChanges => (Created + Updated + Deleted) > 0;

    /// <summary>
    /// With groups counting (1,0,0) and (0,0,0), only the first is kept.
    /// </summary>
    public IReadOnlyList<ChangeSetEntityGroup> ChangedGroups => Entities
        .Where(group => (group.Created + group.Updated + group.Deleted) > 0)
        .ToArray();

    /// <summary>
    /// The type match is ordinal and case-sensitive. A matching group whose counts are all zero
    /// still gives false.
    /// </summary>
    public bool HasEntity(string entityType) => Entities.Any(group =>
        string.Equals(group.EntityType, entityType, StringComparison.Ordinal) &&
        (group.Created + group.Updated + group.Deleted) > 0);

    /// <summary>
    /// Applying depends only on ModelValid; State and the build or preview flags are ignored.
    /// </summary>
    public bool CanApply => Verification.ModelValid;

    /// <summary>
    /// The Security flag also makes this true.
    /// </summary>
    public bool TouchesControlOrCommunication =>
        Risk.HasFlag(ChangeSetRisk.Control) ||
        Risk.HasFlag(ChangeSetRisk.Communication) ||
        Risk.HasFlag(ChangeSetRisk.Security);

    /// <summary>
    /// The change-set lifecycle as a strip of stages.
    /// </summary>
    public IReadOnlyList<ChangeSetProgressStep> Progress
    {
        get
        {
            // The "submit" stage is done only in the Applied, Withdrawn or Expired states.
            var returned = State is AgentChangeState.Applied
                or AgentChangeState.Withdrawn or AgentChangeState.Expired;
            // The stages always appear in this order, and "created" is always done. An
            // OperationCount of 0 gives a "changes" stage that is not done, with a count of 0.
            return
            [
                new ChangeSetProgressStep("created", true, null),
                new ChangeSetProgressStep("changes", OperationCount > 0, OperationCount),
                new ChangeSetProgressStep("validation", Verification.ModelValidated, null),
                new ChangeSetProgressStep("build", Verification.PackageBuilt, null),
                new ChangeSetProgressStep("layout", Verification.LayoutAnalysed, null),
                new ChangeSetProgressStep("preview", Verification.PreviewRendered, null),
                new ChangeSetProgressStep("submit", returned, null)
            ];
        }
    }

}

/// <summary>
/// Count is null for every stage except "changes".
/// </summary>
public sealed record ChangeSetProgressStep(string Key, bool Done, int? Count);
