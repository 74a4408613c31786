namespace DrareTor.Studio.Services;

/// <summary>Palette of the dark Fluid shell: the current ambient colours or one of the focus palettes.</summary>
public enum FluidPalette
{
    CurrentAmbient,
    AmbientFocus,
    AmbientFocusNeutral
}
