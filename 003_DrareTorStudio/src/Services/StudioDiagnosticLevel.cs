namespace DrareTor.Studio.Services;

/// <summary>Severity of a <see cref="StudioDiagnosticEntry"/>.</summary>
public enum StudioDiagnosticLevel
{
    Information,
    Warning,
    Error
}
