using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography;
using DrareTor.Agent.Contracts;
using DrareTor.Studio.Services.Codex;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Owns the external-agent bridge for the lifetime of Studio.
///
/// When this Studio closes, a connector has nothing to talk to, and the next Studio
/// that opens must not inherit it. Teardown is therefore tied to Studio's own close
/// (<see cref="Dispose"/>), not to anything a connector can do.
///
/// Start/stop is a deliberate act. An endpoint that accepts whatever arrives on
/// loopback is only as safe as that assumption, and other processes run as the same
/// user whenever they like.
/// </summary>
public sealed class StudioAgentBridgeHost : IAgentBridgeHost, IDisposable
{
    private readonly Func<StudioViewModel> _studio;
    private readonly IStudioThread _thread;
    private readonly IProjectCommandService _commands;
    private readonly Func<int, int, DrareTor.Studio.Services.Preview.IPreviewSurface>? _previewSurfaces;
    private LocalAgentBridge? _bridge;
    private string? _secret;
    private string? _instanceId;
    private StudioViewModel? _subscribed;
    private bool _disposed;

    public StudioAgentBridgeHost(
        Func<StudioViewModel> studio,
        IStudioThread thread,
        IProjectCommandService commands,
        AgentSessionRegistry sessions,
        Func<int, int, DrareTor.Studio.Services.Preview.IPreviewSurface>? previewSurfaces = null)
    {
        _studio = studio ?? throw new ArgumentNullException(nameof(studio));
        _thread = thread ?? throw new ArgumentNullException(nameof(thread));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        Sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _previewSurfaces = previewSurfaces ?? (DrareTor.Studio.Services.Preview.IPreviewSurface (int width, int height) => new DrareTor.Studio.Services.Preview.WpfPreviewSurface(width, height));
    }

    public AgentSessionRegistry Sessions { get; }

    public bool IsRunning => _bridge is not null;

    public string? InstanceId => _bridge is null ? null : _instanceId;

    public string? Endpoint => _bridge?.Endpoint;

    public string? LastError { get; set; }

    /// <summary>Bind and advertise. Safe to call when already running.</summary>
    public bool Start(out string error)
    {
        if (_disposed)
        {
            error = "Studio is closing.";
            return false;
        }

        if (_bridge is not null)
        {
            error = string.Empty;
            return true;
        }

        var settings = AgentIntegrationSettings.Read();
        if (!settings.AllowsAccess)
        {
            LastError = settings.AccessRevoked
                ? "External access is revoked. Allow it again in the external AI surface before serving a client."
                : "External access has not been allowed yet. Allow it in the external AI surface before serving a client.";
            error = LastError;
            return false;
        }

        var studio = _studio();
        var tools = new ProjectAgentToolService(
            _commands,
            () => studio,
            Sessions,
            null,
            new NodeMetadataCatalog(() => studio.PaletteKinds),
            new StudioAgentOnlineReader(() => studio),
            // Preview rides the Studio's own surface.
            _previewSurfaces is null ? null : new DrareTor.Studio.Services.Preview.ScreenPreviewRenderer(_previewSurfaces),
            currentContextToken: () => studio.ProjectContextToken,
            currentWorkspaceRoot: () => AgentWorkspacePath.RootOfProjectFile(studio.ProjectFilePath),
            instanceId: () => _instanceId,
            connectorContractProblem: DescribeConnectorContractProblem);

        _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var bridge = new LocalAgentBridge(new AgentBridgeOptions(
            0,
            _secret,
            new MarshalledAgentToolService(tools, _thread),
            Sessions,
            currentProjectId: () => _commands.ProjectId,
            currentContextToken: () => studio.ProjectContextToken,
            currentWorkspaceRoot: () => AgentWorkspacePath.RootOfProjectFile(studio.ProjectFilePath),
            accessRevoked: () => AgentIntegrationSettings.Read().AccessRevoked,
            instanceId: () => _instanceId));

        try
        {
            bridge.Start();
        }
        catch (Exception exception) when (exception is SocketException or InvalidOperationException)
        {
            LastError = exception.Message;
            error = exception.Message;
            return false;
        }

        _bridge = bridge;
        _instanceId = Guid.NewGuid().ToString("N");

        var published = Publish();
        if (!published)
        {
            // The bridge is listening but no connector can find it. Say so rather
            // than reporting a working bridge.
            LastError = "The bridge started, but its discovery record could not be published. "
                + "A connector will not find this Studio until the record can be written.";
            StudioDiagnostics.Current.Error("Agent", "DiscoveryRecordNotPublished",
                "The bridge is listening but its discovery record was not written.",
                null,
                studio.ProjectId,
                new Dictionary<string, object?>
                {
                    ["instanceId"] = _instanceId,
                    ["root"] = AgentBridgeDiscovery.EffectiveRoot
                });
        }
        else
        {
            LastError = null;
        }

        Subscribe(studio);
        StudioDiagnostics.Current.Information("Agent", "BridgeStarted",
            "The local agent bridge started and published its discovery record.",
            studio.ProjectId,
            new Dictionary<string, object?>
            {
                ["instanceId"] = _instanceId,
                ["endpoint"] = _bridge.Endpoint,
                ["published"] = published
            });
        error = string.Empty;
        return true;
    }

    /// <summary>Disconnect, withdraw discovery, and close open sessions.</summary>
    public void Stop()
    {
        var bridge = _bridge;
        _bridge = null;

        if (bridge is not null)
        {
            try
            {
                bridge.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Removed on every stop: a half-torn-down Studio must not leave behind
        // a record that names a live endpoint and the secret for it. The pinned
        // instance id keeps a slow listener from deleting a successor's record.
        AgentBridgeDiscovery.RemoveIfOwned(_instanceId ?? string.Empty);
        Unsubscribe();
        _instanceId = null;
    }

    /// <summary>End every session the bridge holds. Returns how many were open.</summary>
    public int EndAllSessions() => Sessions.CloseAll();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Write this Studio's discovery record — where it listens and how to reach it.
    ///
    /// Re-runnable on purpose: the endpoint and secret do not change for the life of
    /// the bridge, but the project identity does, and a stale record would send a
    /// connector at a project that is no longer open.
    /// </summary>
    public bool Publish()
    {
        if (_bridge is null || _instanceId is null)
        {
            return false;
        }

        var studio = _studio();
        return AgentBridgeDiscovery.TryPublish(new AgentBridgeRecord(
            _instanceId,
            Environment.ProcessId,
            _bridge.Endpoint,
            _secret!,
            _commands.ProjectId,
            studio.ProjectFilePath ?? string.Empty,
            studio.ProjectContextToken ?? string.Empty,
            DateTimeOffset.UtcNow,
            AgentWorkspacePath.RootOfProjectFile(studio.ProjectFilePath)), out _);
    }

    /// <summary>Where this Studio's agent files live.</summary>
    public string WorkspaceRoot => AgentWorkspacePath.RootOfProjectFile(_studio().ProjectFilePath);

    /// <summary>
    /// The contract fault this Studio's runtime already knows about, if any.
    ///
    /// What crosses here is only *that* the connector the client is registered
    /// against is not on this Studio's tool contract — which is how a
    /// wrongly-registered connector otherwise announces itself.
    ///
    /// Null when the registration is not reported as outdated.
    /// </summary>
    private static string? DescribeConnectorContractProblem()
    {
        var connector = CodexConnectorPath.Resolve(AppContext.BaseDirectory);
        var inspection = CodexRegistration.Inspect(connector);
        return inspection.Status == ConnectorRegistrationStatus.RegisteredOutdated
            ? $"AGENT_CONTRACT_MISMATCH: the client is registered against a DrareTor connector whose tool contract " +
              $"is not this Studio's ({inspection.CurrentContract!.Describe()}), so part of this Studio's catalogue is " +
              $"invisible to it and some tools named in these responses do not exist for the caller. Re-point the " +
              $"registration at '{connector}' (Update registration in the external AI surface), then start a new AI " +
              $"session: an open session keeps the tool list it started with."
            : null;
    }

    private void Subscribe(StudioViewModel studio)
    {
        if (ReferenceEquals(_subscribed, studio))
        {
            return;
        }

        Unsubscribe();
        _subscribed = studio;
        studio.PropertyChanged += OnStudioPropertyChanged;
    }

    private void Unsubscribe()
    {
        if (_subscribed is null)
        {
            return;
        }

        _subscribed.PropertyChanged -= OnStudioPropertyChanged;
        _subscribed = null;
    }

    private void OnStudioPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(StudioViewModel.ProjectContextToken)
            or nameof(StudioViewModel.ProjectFilePath))
        {
            Publish();
        }
    }
}
