/*
 * Immutable records that carry deployment outcomes and status snapshots: operation results,
 * release directory checks, service and port listener state, and which actions are available, with
 * reasons when not. They hold data only, and as records they compare by value.
 */
namespace DrareTor.Studio.Services;

using System.Collections.Generic;

/// <summary>
/// The optional fields default to null, so a result can be built from Success and Message alone.
/// </summary>
public sealed record DeploymentOperationResult(
    bool Success,
    string Message,
    string? ReleaseDirectory = null,
    string? Stage = null,
    int? NativeExitCode = null,
    string? NativeOutput = null,
    string? LogPath = null);

public sealed record DeploymentReleaseStatus(
    string Directory,
    bool IsValid,
    string? ReleaseId,
    IReadOnlyList<string> Problems);

public sealed record DeploymentServiceStatus(
    string ServiceName,
    bool IsInstalled,
    string State,
    int? ProcessId,
    string? ImagePath);

public sealed record DeploymentPortListenerStatus(
    int Port,
    string Address,
    int ProcessId,
    string ProcessName,
    bool BelongsToInstalledService);

/// <summary>
/// Each Can flag is paired with a nullable reason string.
/// </summary>
public sealed record DeploymentCapabilities(
    bool CanInstallOrUpdate,
    string? InstallOrUpdateUnavailableReason,
    bool CanBackup,
    string? BackupUnavailableReason,
    bool CanRollback,
    string? RollbackUnavailableReason,
    bool CanRestore,
    string? RestoreUnavailableReason);
