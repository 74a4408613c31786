/*
 * Describes one MetaML finding: code, severity, message, optional source position and object id.
 */
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

public sealed record MetaMlDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    int? Line = null,
    int? Column = null,
    string? ObjectId = null);
