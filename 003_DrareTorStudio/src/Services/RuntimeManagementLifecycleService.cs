/*
 * Immutable records carry the outcomes of staging and activating runtime releases, with the
 * engine's process state and its most recent child exit nested inside the activation result.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Studio.Services
{
    public sealed record RuntimeManagementStageResult(
        bool Success,
        RuntimeManagementRelease? Release,
        string? Error);

    /// <summary>
    /// LastExit defaults to null, so a state can be built without exit details.
    /// </summary>
    public sealed record RuntimeManagementEngineState(
        bool IsRunning,
        int? ProcessId,
        string? ReleaseId,
        string? ProjectId,
        string? PackageSha256,
        DateTimeOffset? StartedAtUtc,
        string? LastError,
        RuntimeManagementChildExit? LastExit = null);

    /// <summary>
    /// ExpectedStop, GracefulStop and ForcedStop are independent fields, and the record does not
    /// restrict how they combine.
    /// </summary>
    public sealed record RuntimeManagementChildExit(
        int ProcessId,
        int ExitCode,
        bool ExpectedStop,
        bool GracefulStop,
        bool ForcedStop,
        DateTimeOffset ExitedAtUtc,
        string? LastStandardError,
        string ArtifactPath);

    public sealed record RuntimeManagementActivationResult(
        bool Success,
        string? ActiveReleaseId,
        bool RolledBack,
        string Message,
        RuntimeManagementEngineState Engine);
}
