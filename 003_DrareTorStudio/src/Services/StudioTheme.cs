namespace DrareTor.Studio.Services;

/// <summary>Colour theme of the Studio's windows.</summary>
public enum StudioTheme
{
    Light,
    Dark
}
