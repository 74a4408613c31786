/*
 * Pairs a bootstrap phase with the line shown for it, and maps each phase to a fixed English
 * sentence that callers can use as that line.
 */
namespace DrareTor.Studio.Services;

/// <summary>A phase of the node preparation as it is entered, with the line shown for it.</summary>
public sealed record NodePreparationProgress(RuntimeBootstrapPhase Phase, string Message)
{
    /// <summary>
    /// Message is not derived from this method. Any phase without an arm here falls to the final
    /// line, so a phase added to the enum reads as "The node is prepared." until it gets its own
    /// arm.
    /// </summary>
    public static string Describe(RuntimeBootstrapPhase phase) => phase switch
    {
        RuntimeBootstrapPhase.Connecting => "Connecting to the node over SSH…",
        RuntimeBootstrapPhase.DetectingPlatform => "Detecting the node's platform…",
        RuntimeBootstrapPhase.CheckingPrerequisites => "Checking the node's prerequisites…",
        RuntimeBootstrapPhase.SelectingBundle => "Selecting the Runtime package for the node…",
        RuntimeBootstrapPhase.Uploading => "Uploading the Runtime package…",
        RuntimeBootstrapPhase.Verifying => "Verifying the uploaded package…",
        RuntimeBootstrapPhase.PreparingStagingDirectory => "Preparing the installation directory…",
        RuntimeBootstrapPhase.Installing => "Installing the Runtime…",
        RuntimeBootstrapPhase.RegisteringService => "Registering the Runtime Agent service…",
        RuntimeBootstrapPhase.Starting => "Starting the Runtime Agent service…",
        RuntimeBootstrapPhase.VerifyingAgent => "Checking that the Runtime Agent answers…",
        _ => "The node is prepared."
    };
}
