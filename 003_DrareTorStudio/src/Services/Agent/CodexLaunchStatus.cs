namespace DrareTor.Studio.Services.Agent;

/// <summary>How a request to start a Codex client ended.</summary>
public enum CodexLaunchStatus
{
    Launched,
    CliNotFound,
    ProjectDirectoryMissing,
    LaunchFailed,
}
