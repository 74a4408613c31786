namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// How a change set's draft stands after validation: the model check's findings and
/// whether a runtime package was built from it.
/// </summary>
public sealed record AgentValidationReport(
    bool IsValid,
    IReadOnlyList<ProjectAgentDiagnostic> Diagnostics,
    DateTimeOffset ValidatedAtUtc,
    bool PackageBuilt,
    string? PackageSha256)
{
    /// <summary>The report of a change set nobody has validated yet.</summary>
    public static AgentValidationReport NotValidated { get; } = new(false, [], DateTimeOffset.MinValue, false, null);

    /// <summary>The number of error diagnostics.</summary>
    public int ErrorCount => Diagnostics.Count(item => item.Severity == "Error");

    /// <summary>The number of warning diagnostics.</summary>
    public int WarningCount => Diagnostics.Count(item => item.Severity == "Warning");
}
