namespace DrareTor.Studio.Services;

/// <summary>The ordered phases of preparing a runtime node over SSH.</summary>
public enum RuntimeBootstrapPhase
{
    Connecting,
    DetectingPlatform,
    CheckingPrerequisites,
    SelectingBundle,
    Uploading,
    Verifying,
    PreparingStagingDirectory,
    Installing,
    RegisteringService,
    Starting,
    VerifyingAgent,
    Completed
}
