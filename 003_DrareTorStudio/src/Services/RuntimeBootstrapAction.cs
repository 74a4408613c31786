namespace DrareTor.Studio.Services;

/// <summary>One remote step of installing or updating the Runtime Agent on a node.</summary>
public enum RuntimeBootstrapAction
{
    EnsureNoLegacyRuntime,
    EnsurePrerequisites,
    PrepareStagingDirectory,
    RecoverInterruptedSwitch,
    ExtractPackage,
    MakeExecutables,
    SecureManagementToken,
    RemoveManagementTokenUpload,
    StopServiceIfPresent,
    PromoteEngine,
    RollbackEngine,
    RegisterService,
    StartService,
    StartServiceIfPresent,
    RestartService,
    VerifyServiceRunning,
    CommitEngine
}
