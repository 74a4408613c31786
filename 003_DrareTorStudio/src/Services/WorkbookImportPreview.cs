/*
 * Holds the outcome of previewing one device workbook import: the incoming tags, each change
 * classified by kind, the errors, and the set of tag ids in scope. Validity depends only on
 * Errors, and Count tallies changes of one kind.
 */
using System.Collections.Generic;
using System.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

public enum WorkbookChangeKind
{
    Add,
    Edit,
    Remove,
    Reference,
    Warning
}

public sealed record WorkbookTagChange(
    WorkbookChangeKind Kind,
    string TagId,
    string Summary,
    IReadOnlyList<string> Usages);

public sealed class DeviceWorkbookPreview
{
    public required string FilePath { get; init; }
    public required string DeviceId { get; init; }
    public string? ConnectionId { get; init; }
    public required IReadOnlyList<TagDefinition> IncomingTags { get; init; }
    public required IReadOnlyList<WorkbookTagChange> Changes { get; init; }
    public required IReadOnlyList<string> Errors { get; init; }
    public required IReadOnlySet<string> ScopeTagIds { get; init; }
    public bool IsTagScope { get; init; }
    public DeviceDefinition? IncomingDevice { get; init; }
    public ConnectionDefinition? IncomingConnection { get; init; }
    /// <summary>
    /// Changes of kind Warning do not make the preview invalid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Scans Changes on every call, so two Add entries and one Remove give Count(Add) == 2.
    /// </summary>
    public int Count(WorkbookChangeKind kind) => Changes.Count(change => change.Kind == kind);
}
