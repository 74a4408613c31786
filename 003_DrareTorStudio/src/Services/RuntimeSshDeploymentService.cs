/*
 * Passes host-key inspection, connection tests, engine installs and agent-service starts straight
 * through to the bootstrap service given to the constructor. It adds one gate: an engine install
 * runs only when administratorConfirmed is true. Without that flag the method returns a task that
 * has already faulted with InvalidOperationException and never calls the bootstrap, so callers see
 * the refusal when they await, not as a synchronous throw.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>The deployment panel's SSH path: a thin adapter over <see cref="RuntimeSshBootstrapService"/>.</summary>
public sealed class RuntimeSshDeploymentService(RuntimeSshBootstrapService bootstrap) : IRuntimeSshDeploymentService
{
    /// <summary>
    /// A null bootstrap fails at construction, so every later call can use the field without a
    /// check.
    /// </summary>
    private readonly RuntimeSshBootstrapService _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));

    public Task<RuntimeSshHostKeyInfo> InspectHostKeyAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => _bootstrap.InspectHostKeyAsync(target, cancellationToken);

    public Task<RuntimeSshHostKeyInfo> TestConnectionAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => _bootstrap.TestConnectionAsync(target, cancellationToken);

    /// <summary>Installs or updates the engine; the node's service changes, so an administrator must have confirmed it.</summary>
    public Task<RuntimeEngineInstallResult> InstallOrUpdateEngineAsync(
        RuntimeTargetDefinition target,
        string localEngineArchivePath,
        IProgress<RuntimeSshTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool administratorConfirmed = false)
        => administratorConfirmed
            ? _bootstrap.InstallOrUpdateEngineAsync(target, localEngineArchivePath, progress, cancellationToken)
            : Task.FromException<RuntimeEngineInstallResult>(new InvalidOperationException(
                "Installing the Runtime engine replaces a service on the node; an administrator must confirm it first."));

    /// <summary>
    /// Unlike the engine install, starting the agent service takes no confirmation flag and is
    /// forwarded as is.
    /// </summary>
    public Task StartAgentServiceAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => _bootstrap.StartAgentServiceAsync(target, cancellationToken);
}
