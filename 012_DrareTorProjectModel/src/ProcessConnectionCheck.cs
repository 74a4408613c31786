namespace DrareTor.ProjectModel;

/// <summary>Outcome of checking one process connection; <see cref="Code"/> is one of <see cref="ProcessConnectionDiagnostics"/>.</summary>
public sealed record ProcessConnectionCheck(bool Ok, string Code, string Message)
{
    public static ProcessConnectionCheck Success { get; } = new(true, string.Empty, string.Empty);
}
