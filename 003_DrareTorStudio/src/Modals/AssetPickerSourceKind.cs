namespace DrareTor.Studio.Modals;

/// <summary>Where an asset offered by the asset picker comes from: the project's own assets or the standard image library.</summary>
public enum AssetPickerSourceKind
{
    Project,
    Standard
}
