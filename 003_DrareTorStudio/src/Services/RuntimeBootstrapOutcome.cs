namespace DrareTor.Studio.Services;

/// <summary>How a bootstrap step ended; the exit codes 0 and 49-53 map to it in <see cref="RuntimeBootstrapOutcomes.Classify"/>.</summary>
public enum RuntimeBootstrapOutcome
{
    Completed,
    Refused,
    TransportFailure,
    LegacyRuntimePresent,
    CheckFailed,
    StagingAccessDenied,
    StagingCleanupFailed,
    StagingPrepareFailed
}
