/*
 * Builds one display snapshot per runtime target by querying its agent, then folds the answers
 * into sync state, warnings, health and allowed commands. GetNodesAsync reads every target
 * concurrently through ReadNodeAsync, which asks each agent for status and, only when the engine
 * is running, for diagnostics. When the agent answers, its identity, release, version and last
 * error go into the optional observation store; when it does not, the earlier observation fills in
 * what it can. ResolveHmiUrlAsync separately turns the agent's advertised HMI addresses into one
 * address the Studio can open.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Reads each runtime node from its Runtime Agent (status and diagnostics), decides its health, sync state and
/// the commands it allows, and remembers what the Agent reported in the <see cref="NodeObservationStore"/>.
/// </summary>
public sealed class ControlCenterService : IControlCenterService
{
    private readonly IRuntimeManagementClient _client;
    private readonly NodeObservationStore? _observations;
    private readonly Func<string?> _projectId;

    /// <param name="projectId">The id of the project open in the Studio, which the nodes are compared with.</param>
    public ControlCenterService(IRuntimeManagementClient client, NodeObservationStore? observations = null, Func<string?>? projectId = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _observations = observations;
        // Without a project id source, the open project is treated as unknown when nodes are
        // compared with it.
        _projectId = projectId ?? (() => null);
    }

    public async Task<IReadOnlyList<ManagedNodeSnapshot>> GetNodesAsync(IReadOnlyList<RuntimeTargetDefinition> targets, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Targets are read in parallel, and the results keep the targets' order; agent failures
        // are caught inside ReadNodeAsync, so one unreachable node does not fail the whole batch.
        return await Task.WhenAll(targets.Select(target => ReadNodeAsync(target, cancellationToken)));
    }

    /// <summary>The first HMI address the Agent serves, with a wildcard host replaced by the target's host.</summary>
    public async Task<string> ResolveHmiUrlAsync(RuntimeTargetDefinition target)
    {
        var status = await _client.GetStatusAsync(target);
        // HmiUrls is a semicolon-separated list, and only its first non-empty entry is used.
        var first = status.HmiUrls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (first is null || !Uri.TryCreate(first.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"), UriKind.Absolute, out var uri))
            return _client.HmiBaseAddress(target).ToString();
        var host = uri.Host is "0.0.0.0" or "[::]" or "::" || uri.IsLoopback ? target.Host : uri.Host;
        return new UriBuilder(uri.Scheme, host, uri.Port).Uri.ToString();
    }

    private async Task<ManagedNodeSnapshot> ReadNodeAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        RuntimeManagementStatus? status = null;
        RuntimeDiagnosticsSnapshot? diagnostics = null;
        string? agentError = null;
        try
        {
            status = await _client.GetStatusAsync(target, cancellationToken);
            // Diagnostics are fetched only from a running engine.
            if (status.Engine?.IsRunning == true)
                diagnostics = await _client.GetDiagnosticsAsync(target, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Every failure becomes the node's error text except a cancellation the caller asked
            // for, which propagates; an OperationCanceledException while the token is not
            // cancelled counts as a failure.
            agentError = exception.Message;
        }

        // A status reply counts as online even when the diagnostics request after it failed.
        var online = status is not null;
        var engine = status?.Engine;
        var running = engine?.IsRunning == true;
        // The previous observation is read before the new one is recorded, so for an offline node
        // it holds what the agent last reported.
        var observation = _observations?.Find(target.Id);
        if (online && _observations is not null)
        {
            // Only online reads update the store, and missing fields are recorded as empty
            // strings.
            _observations.RecordAgent(
                target.Id,
                status!.RuntimeIdentifier ?? string.Empty,
                status.EngineReleaseId ?? string.Empty,
                status.AgentVersion ?? string.Empty,
                Blank(status.LastError));
        }

        // An answering agent proves it is installed; for an offline node the stored value is used,
        // and null stays unknown. The last error comes from the agent when online, else from this
        // failed read, else from the stored observation.
        var sync = NodeSyncEvaluator.Evaluate(new NodeSyncInputs(
            online,
            online ? true : observation?.AgentInstalled,
            status?.RuntimeIdentifier ?? observation?.DetectedRuntimeIdentifier,
            RemotePlatformProbe.RuntimeIdentifierFor(target),
            engine?.ProjectId,
            _projectId(),
            engine?.PackageSha256,
            null,
            running,
            online ? Blank(status!.LastError) : agentError ?? observation?.LastError));

        var runtime = diagnostics?.Runtime;
        // The storage level may sit directly on the runtime diagnostics or under its Storage
        // object, and the direct value wins.
        var storageLevel = runtime?.StorageLevel ?? runtime?.Storage?.Level;
        var warnings = new List<string>();
        // Each problem found adds one warning, and any warning makes an online node Degraded.
        if (!online)
            warnings.Add("The Agent did not answer: " + agentError);
        if (Blank(status?.LastError) is { } lastError)
            warnings.Add("Last Agent operation failed: " + lastError);
        if (Blank(engine?.LastError) is { } engineError)
            warnings.Add("Runtime: " + engineError);
        if (Blank(diagnostics?.RuntimeError) is { } runtimeError)
            warnings.Add("Runtime diagnostics: " + runtimeError);
        if (Blank(diagnostics?.ProtocolsError) is { } protocolsError)
            warnings.Add("Protocol diagnostics: " + protocolsError);
        if (storageLevel is "Warning" or "Critical")
            warnings.Add($"Storage is {storageLevel}: {runtime?.Storage?.Reason}");
        foreach (var protocol in diagnostics?.Protocols ?? [])
        {
            if (Blank(protocol.LastError) is { } protocolError)
                warnings.Add(protocol.Protocol + ": " + protocolError);
        }

        // An online node that is not in sync also gets a warning, so sync drift alone turns its
        // health to Degraded.
        if (online && sync.State != NodeSyncState.InSync)
            warnings.Add(sync.Text + ": " + sync.Reason);

        var health = !online ? ManagedNodeHealth.Offline : warnings.Count == 0 ? ManagedNodeHealth.Healthy : ManagedNodeHealth.Degraded;
        // Commands that change the node need an idle agent, so while an operation is in progress
        // only opening the HMI (when running) and diagnostics remain allowed.
        var idle = online && !status!.OperationInProgress;
        // Example: an online, idle, stopped node with a current release and no previous release
        // can be deployed and started, and its diagnostics opened.
        var capabilities = online
            ? new ManagedNodeCapabilities(
                CanDeploy: idle,
                CanStart: idle && !running && Blank(status!.CurrentReleaseId) is not null,
                CanStop: idle && running,
                CanRestart: idle && running,
                CanRollback: idle && Blank(status!.PreviousReleaseId) is not null,
                CanOpenHmi: running,
                CanOpenDiagnostics: true)
            : ManagedNodeCapabilities.None;

        // Online nodes show operating system and architecture from the status, and offline ones
        // the runtime identifier detected earlier. Agent version and release come from the status
        // when they are not blank, else from the stored observation.
        return new ManagedNodeSnapshot(
            target,
            target.Id,
            target.Name,
            $"{target.Host}:{target.ManagementPort}",
            health,
            capabilities,
            !online ? "Offline" : status!.OperationInProgress ? "Online, busy: " + status.LastOperation : "Online",
            !online ? "Unknown" : running ? $"Running (process {engine!.ProcessId})" : "Stopped",
            online
                ? string.Join(" ", new[] { status!.OperatingSystem, status.Architecture }.Where(value => !string.IsNullOrWhiteSpace(value)))
                : observation?.DetectedRuntimeIdentifier ?? string.Empty,
            Blank(status?.AgentVersion) ?? observation?.AgentVersion,
            Blank(status?.EngineReleaseId) ?? observation?.EngineReleaseId,
            sync.State,
            sync.Text + " — " + sync.Reason,
            online,
            status,
            runtime,
            diagnostics?.RuntimeError ?? (online ? null : agentError),
            storageLevel,
            runtime?.Policy,
            warnings);
    }

    /// <summary>
    /// Turns blank or whitespace text into null, so ?? and the pattern tests treat it as absent.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
