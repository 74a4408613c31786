namespace DrareTor.Studio.Services.Agent;

/// <summary>Starts the Codex process a <see cref="CodexLaunchRequest"/> describes.</summary>
public interface ICodexProcessLauncher
{
    CodexLaunchOutcome Start(CodexLaunchRequest request);
}
