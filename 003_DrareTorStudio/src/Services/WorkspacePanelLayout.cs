/*
 * Holds a workspace panel's saved state, dock side, optional position and size, which defaults to
 * 340 by 570.
 */
namespace DrareTor.Studio.Services;

public sealed class WorkspacePanelLayout
{
    public WorkspacePanelState State { get; set; }
    public WorkspacePanelState RestoreState { get; set; } = WorkspacePanelState.Floating;
    public WorkspaceDockSide DockSide { get; set; }
    public double? PhysicalLeft { get; set; }
    public double? PhysicalTop { get; set; }
    public double Width { get; set; } = 340;
    public double Height { get; set; } = 570;

    /// <summary>
    /// True only if enabled, the panel floats, insertion succeeded and no native drag runs; for
    /// example, Floating with a drag active gives false.
    /// </summary>
    public static bool ShouldAutoHide(bool enabled, WorkspacePanelState state, bool insertionSucceeded, bool nativeDragActive) =>
        enabled && state is (WorkspacePanelState.Floating or WorkspacePanelState.AutohideFloating) && insertionSucceeded && !nativeDragActive;
}
