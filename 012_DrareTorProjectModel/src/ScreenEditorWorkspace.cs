/*
 * Holds a screen's settable workspace bounds and a fixed, editable list of guides.
 */
namespace DrareTor.ProjectModel;

public sealed class ScreenEditorWorkspace
{
    public ScreenWorkspaceBounds Bounds { get; set; }

    public IList<ScreenGuideDefinition> Guides { get; } =
        new List<ScreenGuideDefinition>();
}
