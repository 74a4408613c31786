namespace DrareTor.Studio.Services;

/// <summary>
/// The preparation workflow's outcome. On failure it names the ordered phase
/// that stopped, so the caller can keep the work already confirmed instead of
/// presenting the whole preparation as undone.
/// </summary>
public sealed record NodePreparationResult(
    bool Success,
    RuntimeBootstrapPhase FailedPhase,
    string Message,
    string? TechnicalDetail,
    RemoteNodeProbe? Probe,
    EngineBundle? Bundle,
    RuntimeEngineInstallResult? Install,
    RuntimeBootstrapOutcome Outcome = RuntimeBootstrapOutcome.Completed,
    RuntimeBootstrapAction? FailedAction = null,
    int? ExitStatus = null,
    string? StandardOutput = null,
    string? StandardError = null,
    string? RawStandardError = null)
{
    /// <summary>Human-readable text naming the failed phase.</summary>
    public string PhaseText => $"Failed at {FailedPhase}";

    public static NodePreparationResult Ok(RemoteNodeProbe probe, EngineBundle bundle, RuntimeEngineInstallResult install)
        => new(true, RuntimeBootstrapPhase.Completed,
            $"{bundle.ReleaseId} was installed on {probe.Platform.HostName}.",
            TechnicalDetail: null, probe, bundle, install);

    public static NodePreparationResult Failure(
        RuntimeBootstrapPhase phase,
        string message,
        string? technicalDetail = null,
        RemoteNodeProbe? probe = null,
        EngineBundle? bundle = null,
        RuntimeBootstrapOutcome outcome = RuntimeBootstrapOutcome.Refused,
        RuntimeBootstrapAction? failedAction = null,
        int? exitStatus = null,
        string? standardOutput = null,
        string? standardError = null,
        string? rawStandardError = null) => new(false, phase, message, technicalDetail, probe, bundle, null,
            outcome, failedAction, exitStatus, standardOutput, standardError, rawStandardError);
}
