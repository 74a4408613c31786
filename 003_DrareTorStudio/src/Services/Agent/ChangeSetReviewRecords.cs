using System.Collections.Generic;
using System.Linq;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Created / updated / deleted counts inside a change-set for one entity type.
/// </summary>
public sealed record ChangeSetEntityGroup(
    string EntityType,
    int Created,
    int Updated,
    int Deleted);

/// <summary>
/// One field change on a specific entity, with its value before and after.
/// </summary>
public sealed record ChangeSetFieldChange(
    string Owner,
    string Field,
    string Before,
    string After);

/// <summary>
/// One command action change on an entity.
/// </summary>
public sealed record ChangeSetCommandChange(
    string Owner,
    string Command,
    string ActionType,
    string? Target,
    string? Value,
    int? DurationMs);

/// <summary>
/// The verification record for a change-set: which checks were carried out
/// and which were not.
/// </summary>
public sealed record ChangeSetVerification(
    bool ModelValidated,
    bool ModelValid,
    bool PackageBuilt,
    string? PackageSha256,
    bool LayoutAnalysed,
    bool PreviewRendered,
    bool RuntimeReadAttempted,
    bool RuntimeWasRunning,
    int ErrorCount,
    int WarningCount)
{
    /// <summary>
    /// Built once at construction from the constructor values, always in the order model, build,
    /// layout, preview, online. A check run that failed, such as ModelValid false, still counts
    /// here. "online" needs both a runtime read attempt and a running runtime.
    /// </summary>
    public IReadOnlyList<string> Verified { get; } = new[]
    {
        ModelValidated ? "model" : null,
        PackageBuilt ? "build" : null,
        LayoutAnalysed ? "layout" : null,
        PreviewRendered ? "preview" : null,
        (RuntimeReadAttempted && RuntimeWasRunning) ? "online" : null,
    }.Where(item => item is not null).Select(item => item!).ToArray();

    /// <summary>
    /// Mirrors Verified, so each of the five names lands in exactly one of the two lists.
    /// </summary>
    public IReadOnlyList<string> Unverified { get; } = new[]
    {
        ModelValidated ? null : "model",
        PackageBuilt ? null : "build",
        LayoutAnalysed ? null : "layout",
        PreviewRendered ? null : "preview",
        (RuntimeReadAttempted && RuntimeWasRunning) ? null : "online",
    }.Where(item => item is not null).Select(item => item!).ToArray();
}
