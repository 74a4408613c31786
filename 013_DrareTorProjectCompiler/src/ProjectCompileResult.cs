using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.ProjectSystem;

namespace DrareTor.ProjectCompiler;

/// <summary>The outcome of a build: the package path and its manifest, or the diagnostics that stopped it.</summary>
public sealed record ProjectCompileResult(
    string? PackagePath,
    RuntimePackageManifest? Manifest,
    IReadOnlyList<ProjectFileDiagnostic> StructuredDiagnostics)
{
    public bool IsSuccess =>
        PackagePath is not null && StructuredDiagnostics.All(item => item.Severity != DiagnosticSeverity.Error);

    /// <summary>Each diagnostic as one printable line.</summary>
    public IReadOnlyList<string> Diagnostics => StructuredDiagnostics.Select(item => item.ToString()).ToArray();

    public static ProjectCompileResult Failure(string code, string message) =>
        new(null, null, [new ProjectFileDiagnostic(code, DiagnosticSeverity.Error, message)]);
}
