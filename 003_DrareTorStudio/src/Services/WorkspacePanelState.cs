namespace DrareTor.Studio.Services;

/// <summary>Where a Fluid tool panel lives: hidden, in a floating island (plain, pinned or auto-hiding) or docked.</summary>
public enum WorkspacePanelState
{
    Hidden,
    Floating,
    PinnedFloating,
    AutohideFloating,
    Docked
}
