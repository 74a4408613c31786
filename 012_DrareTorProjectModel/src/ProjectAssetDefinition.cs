/*
 * Describes one image in the asset library by id, display name, kind and project-relative path,
 * with an optional folder.
 */
namespace DrareTor.ProjectModel;

/// <summary>An image file of the project's asset library.</summary>
public sealed class ProjectAssetDefinition
{
    public ProjectAssetDefinition(string id, string name, ProjectAssetKind kind, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        Id = id;
        // A blank name falls back to the id, e.g. ("a1", " ") gives Name "a1". The property
        // setters repeat neither this fallback nor the checks.
        Name = string.IsNullOrWhiteSpace(name) ? id : name;
        Kind = kind;
        RelativePath = relativePath;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public ProjectAssetKind Kind { get; set; }
    public string RelativePath { get; set; }
    public string? FolderId { get; set; }
}
