namespace DrareTor.Studio.Services;

/// <summary>How a device workbook import treats the tags already in its scope.</summary>
public enum WorkbookImportMode
{
    /// <summary>Only tags that are new are added; existing tags stay as they are.</summary>
    AddOnly,

    /// <summary>New tags are added, changed tags are updated; tags missing from the workbook follow the <see cref="WorkbookMissingPolicy"/>.</summary>
    AddAndUpdate,

    /// <summary>The scope becomes the workbook: new tags are added, changed ones updated and missing ones removed.</summary>
    ReplaceScope
}
