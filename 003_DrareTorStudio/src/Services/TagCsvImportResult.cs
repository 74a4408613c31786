using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Result of importing tags from a CSV file.
/// </summary>
public sealed record TagCsvImportResult(
    IReadOnlyList<TagDefinition> Tags,
    IReadOnlyList<string> Errors)
{
    /// <summary>True when the import produced no errors.</summary>
    public bool IsSuccess => Errors.Count == 0;
}
