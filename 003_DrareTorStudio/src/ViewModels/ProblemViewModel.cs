using DrareTor.ProjectModel;

namespace DrareTor.Studio.ViewModels;

/// <summary>One row of the problems list: a diagnostic of the project validator, the loader or the compiler.</summary>
public sealed record ProblemViewModel(string Code, DiagnosticSeverity Severity, string Message, string? ObjectId = null, string? Location = null)
{
    public bool IsError => Severity == DiagnosticSeverity.Error;
}
