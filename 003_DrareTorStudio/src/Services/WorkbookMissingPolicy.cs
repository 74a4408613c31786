namespace DrareTor.Studio.Services;

/// <summary>What an add-and-update workbook import does with scope tags the workbook no longer lists.</summary>
public enum WorkbookMissingPolicy
{
    /// <summary>The tag stays as it is.</summary>
    Keep,

    /// <summary>The tag stays but is disabled.</summary>
    Disable,

    /// <summary>The tag is removed from the project.</summary>
    Delete
}
