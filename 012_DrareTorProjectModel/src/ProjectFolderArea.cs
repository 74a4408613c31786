namespace DrareTor.ProjectModel;

/// <summary>Project-tree area that owns a folder or its classified descendants.</summary>
public enum ProjectFolderArea
{
    /// <summary>Tag groups and folders.</summary><summary>Tags</summary>
    Tags,

    /// <summary>Screen groups and folders.</summary><summary>Screens</summary>
    Screens,

    /// <summary>Component groups and folders.</summary><summary>Components</summary>
    Components,

    /// <summary>Faceplate groups and folders.</summary><summary>Faceplates</summary>
    Faceplates,

    /// <summary>Image groups and folders.</summary><summary>Images</summary>
    Assets,
}
