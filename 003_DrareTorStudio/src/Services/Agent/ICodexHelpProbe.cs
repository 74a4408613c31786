namespace DrareTor.Studio.Services.Agent;

/// <summary>Asks an installed Codex CLI for its help text.</summary>
public interface ICodexHelpProbe
{
    CodexHelpOutcome Probe(CodexCliInstallation installation);
}
