/*
 * Declares the Runtime Agent management calls; each takes the target it addresses, so one client
 * can serve any number of targets without holding a current one.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>The Runtime Agent's management API as the Studio calls it (implemented by <see cref="RuntimeManagementClient"/>).</summary>
public interface IRuntimeManagementClient
{
    /// <summary>
    /// The two base addresses are returned synchronously, unlike every other member here.
    /// </summary>
    Uri ManagementBaseAddress(RuntimeTargetDefinition target);

    Uri HmiBaseAddress(RuntimeTargetDefinition target);

    /// <summary>
    /// Both connection checks return the same result type.
    /// </summary>
    Task<RuntimeTargetConnectionTestResult> TestConnectionAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RuntimeTargetConnectionTestResult> DiscoverCertificateAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RuntimeManagementStatus> GetStatusAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RuntimeManagementRelease>> GetReleasesAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a local package path and an optional progress reporter of doubles; activation then
    /// names a release by id rather than by path.
    /// </summary>
    Task<RuntimeManagementStageResult> StageProjectAsync(RuntimeTargetDefinition target, string packagePath, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    Task<RuntimeManagementActivationResult> ActivateProjectAsync(RuntimeTargetDefinition target, string releaseId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start, stop and restart each report the engine state rather than an activation result.
    /// </summary>
    Task<RuntimeManagementEngineState> StartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RuntimeManagementEngineState> StopAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RuntimeManagementEngineState> RestartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rollback takes no release id, so the agent picks the release it returns to.
    /// </summary>
    Task<RuntimeManagementActivationResult> RollbackAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit defaults to 200 when not given.
    /// </summary>
    Task<IReadOnlyList<string>> GetLogsAsync(RuntimeTargetDefinition target, int limit = 200, CancellationToken cancellationToken = default);

    Task<RuntimeDiagnosticsSnapshot> GetDiagnosticsAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RuntimeManagementConsoleLink> CreateConsoleLinkAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);
}
