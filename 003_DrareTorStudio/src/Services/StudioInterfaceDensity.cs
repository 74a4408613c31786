namespace DrareTor.Studio.Services;

/// <summary>Spacing of the Studio's controls.</summary>
public enum StudioInterfaceDensity
{
    Comfortable,
    Compact
}
