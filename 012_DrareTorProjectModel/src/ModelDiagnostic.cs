/*
 * Immutable diagnostic record; ObjectId defaults to null when no object applies.
 */
namespace DrareTor.ProjectModel;

public sealed record ModelDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    string ObjectId = null);
