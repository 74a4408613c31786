/*
 * Two immutable positional records hold a runtime-management status snapshot and a console link,
 * compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services;

/// <summary>
/// The last five parameters default to null, so callers can leave them out.
/// </summary>
public sealed record RuntimeManagementStatus(
    RuntimeManagementEngineState Engine,
    string CurrentReleaseId,
    string PreviousReleaseId,
    bool AutoStart,
    string HmiUrls,
    bool OperationInProgress,
    string LastOperation,
    string LastError,
    string? AgentVersion = null,
    string? OperatingSystem = null,
    string? Architecture = null,
    string? RuntimeIdentifier = null,
    string? EngineReleaseId = null);

/// <summary>
/// Nothing here limits the range of LifetimeSeconds.
/// </summary>
public sealed record RuntimeManagementConsoleLink(
    string Code,
    int LifetimeSeconds,
    string RedeemPath,
    string Limitation);
