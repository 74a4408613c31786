namespace DrareTor.Studio.Services;

/// <summary>
/// Record of the last autosave of an open project with unsaved changes: the project was written by the
/// project service to <see cref="RecoveryProjectFilePath"/>; the user's own project file is untouched.
/// </summary>
public sealed record StudioRecoverySnapshot
{
    public int Version { get; init; } = 1;
    public string ProjectName { get; init; } = string.Empty;
    /// <summary>The project file the recovered project belongs to (empty for a project never saved).</summary>
    public string ProjectFilePath { get; init; } = string.Empty;
    public string RecoveryProjectFilePath { get; init; } = string.Empty;
    public DateTimeOffset SavedAtUtc { get; init; }
}
