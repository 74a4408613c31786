namespace DrareTor.ProjectPackaging;

/// <summary>
/// The package's <c>manifest.json</c>: what the package holds and where, and the SHA-256 of all
/// other entries (<see cref="ContentSha256"/>), which the writer fills in.
/// </summary>
public sealed record RuntimePackageManifest(
    string PackageVersion,
    string ProjectSchemaVersion,
    string ProjectId,
    string ProjectName,
    string DefaultScreenId,
    IReadOnlyList<RuntimeScreenDescriptor> Screens,
    string TagsPath,
    string ViewerPath,
    string ContentSha256,
    IReadOnlyList<RuntimeScreenDescriptor> Faceplates,
    IReadOnlyList<RuntimeAssetDescriptor> Assets,
    string HmiVariablesPath,
    string? CommonScreenId,
    string? DefaultNavigationMenuId,
    IReadOnlyList<RuntimeNavigationMenuDescriptor> NavigationMenus);
