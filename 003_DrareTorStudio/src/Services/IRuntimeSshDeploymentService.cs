/*
 * Declares the contract a deployment transport offers for a runtime target: two calls that each
 * return host key info, an engine install from a local archive with optional progress, and an
 * Agent service start.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DrareTor.ProjectModel;
using Renci.SshNet;

namespace DrareTor.Studio.Services;

public interface IRuntimeSshDeploymentService
{
    Task<RuntimeSshHostKeyInfo> InspectHostKeyAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);
    Task<RuntimeSshHostKeyInfo> TestConnectionAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default);
    Task<RuntimeEngineInstallResult> InstallOrUpdateEngineAsync(RuntimeTargetDefinition target, string localEngineArchivePath, IProgress<RuntimeSshTransferProgress>? progress = null, CancellationToken cancellationToken = default, bool administratorConfirmed = false);
    /// <summary>
    /// The default body returns a faulted task instead of throwing, so the NotSupportedException
    /// surfaces only when the task is awaited, unless an implementation overrides it.
    /// </summary>
    public Task StartAgentServiceAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default) => Task.FromException(new NotSupportedException("This deployment transport cannot start the Agent service."));
}
