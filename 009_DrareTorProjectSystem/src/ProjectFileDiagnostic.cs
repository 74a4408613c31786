using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>A diagnostic about one file of a project folder, with its line and column when known.</summary>
public sealed record ProjectFileDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    string? FilePath = null,
    int? Line = null,
    int? Column = null)
{
    public override string ToString()
    {
        var location = Line > 0 ? $"({Line},{Column})" : string.Empty;
        var file = FilePath is null ? string.Empty : $" {FilePath}";
        return $"{Severity} {Code}{file}{location}: {Message}";
    }
}
