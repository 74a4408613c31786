using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>A project in memory together with the project file it was loaded from or is saved to.</summary>
public sealed class ProjectWorkspace
{
    public ProjectWorkspace(MetaProject project, string projectFilePath)
    {
        ArgumentNullException.ThrowIfNull(project);
        Project = project;
        ProjectFilePath = projectFilePath ?? string.Empty;
    }

    public MetaProject Project { get; }

    /// <summary>Full path of <c>project.xml</c>; empty until the project is saved for the first time.</summary>
    public string ProjectFilePath { get; set; }

    public string ProjectDirectory => string.IsNullOrEmpty(ProjectFilePath)
        ? string.Empty
        : Path.GetDirectoryName(Path.GetFullPath(ProjectFilePath))!;

    /// <summary>Full path of an asset file; the file must lie inside the project folder.</summary>
    public string GetAssetSourcePath(ProjectAssetDefinition asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var root = Path.GetFullPath(ProjectDirectory) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, asset.RelativePath));
        if (!path.StartsWith(root, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Asset '{asset.Id}' lies outside the project folder.");
        }
        return path;
    }
}
