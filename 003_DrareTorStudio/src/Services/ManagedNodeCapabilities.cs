namespace DrareTor.Studio.Services;

/// <summary>
/// Semantic command availability for a managed node wrapped by the Control Center.
/// It deliberately contains no platform/layout information; a distribution engine supplies
/// this contract from its own node inventory without Studio learning its transport details.
/// </summary>
public sealed record ManagedNodeCapabilities(
    bool CanDeploy,
    bool CanStart,
    bool CanStop,
    bool CanRestart,
    bool CanRollback,
    bool CanOpenHmi,
    bool CanOpenDiagnostics)
{
    public static readonly ManagedNodeCapabilities None = new(false, false, false, false, false, false, false);
}
