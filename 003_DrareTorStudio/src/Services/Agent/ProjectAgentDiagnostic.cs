namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One finding reported to the agent or the reviewer. <paramref name="Severity"/> is
/// "Error", "Warning" or "Info".
/// </summary>
public sealed record ProjectAgentDiagnostic(string Code, string Severity, string Message, string? Path = null);
