/*
 * Turns the studio's saved settings into one immutable bundle of snap switches, object-snap gap,
 * and ruler, grid and guide display options for a single move. From copies every setting across
 * and repairs two of them, the gap and the major grid multiple, before they reach the designer.
 */
using System;

namespace DrareTor.Studio.Services;

/// <summary>Immutable per-interaction designer snap settings for one move.</summary>
public sealed record DesignerMoveSnapOptions(
    bool Objects,
    bool Alignment,
    bool Workspace,
    bool Grid,
    double Gap) {
    /// <summary>
    /// The defaults here apply only when the record is built directly, because From overwrites
    /// every one of them.
    /// </summary>
    public bool ShowRulers { get; init; } = true;
    public bool ShowGrid { get; init; } = true;
    public bool ShowMinorGrid { get; init; } = true;
    public bool ShowMajorGrid { get; init; } = true;
    /// <summary>
    /// From clamps the setting to 2–100, so a stored 1 becomes 2 and 250 becomes 100.
    /// </summary>
    public int MajorGridMultiple { get; init; } = 5;
    public bool ShowGuides { get; init; } = true;
    public bool SnapGuides { get; init; } = true;
    /// <summary>Whether page-design snapping keeps content inside the paper; false allows bleed.</summary>
    public bool ConstrainWorkspace { get; init; }

    /// <summary>
    /// A NaN, infinite or negative ObjectSnapGap becomes 10, so a stored -3 yields a gap of 10,
    /// while 0 passes through.
    /// </summary>
    internal static DesignerMoveSnapOptions From(StudioSettings settings)
        => new(settings.SnapToObjects, settings.SnapToCentersAndEdges,
               settings.SnapToWorkspace, settings.SnapToGrid,
               double.IsFinite(settings.ObjectSnapGap) && settings.ObjectSnapGap >= 0 ? settings.ObjectSnapGap : 10) {
            ShowRulers = settings.ShowRulers,
            ShowGrid = settings.ShowGrid,
            ShowMinorGrid = settings.ShowMinorGrid,
            ShowMajorGrid = settings.ShowMajorGrid,
            MajorGridMultiple = Math.Clamp(settings.MajorGridMultiple, 2, 100),
            ShowGuides = settings.ShowGuides,
            SnapGuides = settings.SnapToGuides,
            ConstrainWorkspace = settings.ConstrainWorkspace
        };
}
