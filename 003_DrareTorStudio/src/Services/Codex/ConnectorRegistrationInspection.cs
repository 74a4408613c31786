using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Codex;

/// <summary>
/// One reading of Codex's configuration: whether it names the DrareTor connector, which
/// command it names, and the tool contract this Studio is on.
/// </summary>
public sealed record ConnectorRegistrationInspection(
    ConnectorRegistrationStatus Status,
    string ConfigPath,
    string? RegisteredCommand,
    AgentContractIdentity? CurrentContract,
    string? Error = null);
