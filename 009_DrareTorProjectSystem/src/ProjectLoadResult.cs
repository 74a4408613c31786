using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>The project folder that was loaded, or null, with every diagnostic found on the way.</summary>
public sealed record ProjectLoadResult(
    ProjectWorkspace? Value,
    IReadOnlyList<ProjectFileDiagnostic> Diagnostics)
{
    public bool IsSuccess => Value is not null && Diagnostics.All(static item => item.Severity != DiagnosticSeverity.Error);
}
