/*
 * Declares the SSH steps for bringing a runtime node under management; each takes the target to
 * act on, and all but ApplyCredentialsAsync return what they found or produced.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>Adds and prepares runtime nodes over SSH (implemented by <see cref="NodeBootstrapService"/>).</summary>
public interface INodeBootstrapService
{
    Task<RuntimeSshHostKeyInfo> InspectHostKeyAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    Task<RemoteNodeProbe> ProbeAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the password and the private key path are nullable, so the signature allows either form
    /// of login.
    /// </summary>
    Task ApplyCredentialsAsync(
        RuntimeTargetDefinition target,
        string username,
        string? password,
        string? privateKeyPath = null,
        string? privateKeyPassphrase = null,
        CancellationToken cancellationToken = default);

    Task<NodePreparationResult> PrepareAsync(
        RuntimeTargetDefinition target,
        IProgress<NodePreparationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? bundlePath = null);
}
