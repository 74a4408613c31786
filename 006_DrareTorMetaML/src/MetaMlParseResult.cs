/*
 * Pairs a parsed value with its diagnostics.
 */
namespace DrareTor.MetaML;

public sealed record MetaMlParseResult<T>(
    T? Value,
    IReadOnlyList<MetaMlDiagnostic> Diagnostics)
{
    /// <summary>
    /// Success needs a non-null value and no Error-severity diagnostic; other severities are
    /// allowed.
    /// </summary>
    public bool IsSuccess => Value is not null && Diagnostics.All(static item => item.Severity != ProjectModel.DiagnosticSeverity.Error);
}
