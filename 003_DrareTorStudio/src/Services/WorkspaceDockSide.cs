namespace DrareTor.Studio.Services;

/// <summary>Dock area of a Fluid tool panel; the value is the index of the main window's dock host.</summary>
public enum WorkspaceDockSide
{
    Left = 0,
    Right = 1,
    Bottom = 2
}
