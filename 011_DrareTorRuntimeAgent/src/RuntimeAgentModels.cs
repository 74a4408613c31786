/*
 * Immutable records that carry the runtime agent's status report, the outcomes of staging and
 * activating a release, and the options for an activation.
 */
namespace DrareTor.Runtime.Agent;

/// <summary>
/// The last five parameters have defaults, so they may be omitted, and the maintenance inhibitor
/// flag then reads true.
/// </summary>
public sealed record RuntimeAgentStatus(
    string Status,
    string Version,
    int AgentProcessId,
    DateTimeOffset StartedAtUtc,
    RuntimeEngineSnapshot Engine,
    string? CurrentReleaseId,
    string? PreviousReleaseId,
    string HmiUrls,
    bool OperationInProgress,
    string? LastOperation,
    string? LastError,
    string OperatingSystem = "",
    string Architecture = "",
    string RuntimeIdentifier = "",
    string? EngineReleaseId = null,
    bool EngineMaintenanceStartupInhibitor = true);

public sealed record RuntimeStageResult(
    bool Success,
    RuntimeReleaseDescriptor? Release,
    string? Error);

public sealed record RuntimeActivationResult(
    bool Success,
    string? ActiveReleaseId,
    bool RolledBack,
    string Message,
    RuntimeEngineSnapshot Engine);

/// <summary>
/// Every option defaults to true, so an empty request asks for auto start, automatic rollback and
/// preservation of all four data kinds.
/// </summary>
public sealed record RuntimeActivationRequest(
    bool AutoStart = true,
    bool AutomaticRollback = true,
    bool PreserveLocalVariables = true,
    bool PreserveAlarms = true,
    bool PreserveUsers = true,
    bool PreserveHistory = true);
