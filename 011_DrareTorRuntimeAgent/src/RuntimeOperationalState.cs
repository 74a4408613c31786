/*
 * Immutable records capture point-in-time runtime state: an operation moving between two releases,
 * whether the engine is running, and details of a child process exit.
 */
namespace DrareTor.Runtime.Agent;

public sealed record RuntimeOperationalSnapshot(
    string Id,
    string SourceReleaseId,
    string TargetReleaseId,
    DateTimeOffset CreatedAtUtc);

public sealed record RuntimeEngineSnapshot(
    bool IsRunning,
    int? ProcessId,
    string? ReleaseId,
    string? ProjectId,
    string? PackageSha256,
    DateTimeOffset? StartedAtUtc,
    string? LastError,
    RuntimeChildExitSnapshot? LastExit = null);

public sealed record RuntimeChildExitSnapshot(
    int ProcessId,
    int ExitCode,
    bool ExpectedStop,
    bool GracefulStop,
    bool ForcedStop,
    DateTimeOffset ExitedAtUtc,
    string LastStandardError,
    string ArtifactPath);
