using System.IO;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.Services.Agent;

public sealed class ExternalAiConnectionService
{
    private readonly IAgentBridgeHost _bridge;
    private readonly Func<string> _connectorPath;
    private readonly Func<string> _configPath;
    private readonly Func<bool, AgentWorkspacePreparation?> _prepareWorkspace;

    public ExternalAiConnectionService(
        IAgentBridgeHost bridge,
        CodexLaunchService launcher,
        Func<string> connectorPath,
        Func<string>? configPath = null,
        Func<IReadOnlyList<AgentSessionView>>? sessions = null,
        Func<string?>? currentContextToken = null,
        Func<bool, AgentWorkspacePreparation>? prepareWorkspace = null)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        Launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _connectorPath = connectorPath ?? throw new ArgumentNullException(nameof(connectorPath));
        _configPath = configPath ?? CodexRegistration.ResolveConfigPath;
        _sessions = sessions ?? (() => Array.Empty<AgentSessionView>());
        _currentContextToken = currentContextToken ?? (() => null);
        _prepareWorkspace = prepareWorkspace ?? (_ => null!);
    }

    /// <summary>
    /// Prepares the current project's working copy for a newly launched client.
    /// </summary>
    public AgentWorkspacePreparation? PrepareWorkspace(bool force = true)
        => _prepareWorkspace(force);

    public CodexLaunchService Launcher { get; }
    public string ConnectorPath => _connectorPath();
    public string ConfigPath => _configPath();
    public AgentIntegrationPreferences Preferences => AgentIntegrationSettings.Read();

    public CodexCliInstallation? FindCodex() => Launcher.Locate();

    /// <summary>
    /// True only when the registered command names the connector shown in the status.
    /// </summary>
    public bool IsConfigured => CodexRegistration.IsRegistered(RegisteredConnectorPath ?? string.Empty, ConfigPath);

    /// <summary>True when a connector section merely exists (any command) — "Already added".</summary>
    public bool HasConnectorSection => CodexRegistration.HasConnectorSection(ConfigPath);

    public ConnectorRegistrationInspection InspectRegistration()
        => CodexRegistration.Inspect(_connectorPath(), ConfigPath);

    public DrareTor.Agent.Contracts.AgentContractIdentity Contract => DrareTor.Agent.Contracts.AgentContractIdentity.Current;
    public string? BridgeError => _bridge.LastError;
    public bool BridgeRunning => _bridge.IsRunning;

    public AgentBridgeRecord? CurrentInstance
    {
        get
        {
            var instance = _bridge.InstanceId;
            return instance == null ? null : AgentBridgeDiscovery.ReadAll().FirstOrDefault(record => string.Equals(record.InstanceId, instance, StringComparison.Ordinal));
        }
    }

    public IReadOnlyList<AgentBridgeRecord> LiveInstances() => AgentBridgeDiscovery.ReadLive();
    public IReadOnlyList<AgentSessionView> Sessions() => _sessions();
    private readonly Func<IReadOnlyList<AgentSessionView>> _sessions;

    /// <summary>
    /// True when any session has reported a different project context than Studio holds now.
    /// A session that never reported one is inconclusive and is not a mismatch.
    /// </summary>
    public bool ContextMoved => Sessions().Any(session =>
    {
        var current = _currentContextToken();
        return current is { Length: > 0 } && session.ContextToken is { Length: > 0 }
            && !string.Equals(current, session.ContextToken, StringComparison.Ordinal);
    });

    private readonly Func<string?> _currentContextToken;

    public bool Enable(out string? error)
    {
        if (!AgentIntegrationSettings.TryWrite(Preferences with { Enabled = true, AccessRevoked = false, EnabledAtUtc = DateTimeOffset.UtcNow, RevokedAtUtc = null }, out error))
            return false;
        return _bridge.Start(out error);
    }

    public bool Disable(out string? error)
    {
        var wrote = AgentIntegrationSettings.TryWrite(Preferences with { Enabled = false }, out error);
        _bridge.EndAllSessions();
        _bridge.Stop();
        return wrote;
    }

    public bool RevokeAccess(out string? error)
    {
        var wrote = AgentIntegrationSettings.TryWrite(Preferences with { Enabled = false, AccessRevoked = true, RevokedAtUtc = DateTimeOffset.UtcNow }, out error);
        _bridge.EndAllSessions();
        _bridge.Stop();
        return wrote;
    }

    public bool Reconnect(out string? error)
    {
        if (Preferences is { AccessRevoked: true })
        {
            error = "Access is revoked. Allow external access before reconnecting.";
            return false;
        }
        if (!AgentIntegrationSettings.TryWrite(Preferences with { Enabled = true }, out error))
            return false;
        _bridge.Stop();
        return _bridge.Start(out error);
    }

    public bool SelectInstance(string? instanceId, out string? error)
    {
        if (!CodexCommandLine.IsSafeToken(instanceId))
        {
            error = "That Studio instance identifier is not usable.";
            return false;
        }
        return AgentIntegrationSettings.TryWrite(Preferences with { PreferredInstanceId = instanceId }, out error);
    }

    public bool SelectClient(string? clientId, out string? error)
        => AgentIntegrationSettings.TryWrite(Preferences with { PreferredClientId = clientId }, out error);

    public CodexRegistrationResult ConfigureCodex()
    {
        // The connector is published to a fixed per-user location (`EnsureStableConnector`)
        // and Codex is registered to that one path once it exists.
        EnsureStableConnector(out _);
        var path = RegisteredConnectorPath;
        return string.IsNullOrWhiteSpace(path)
            ? new CodexRegistrationResult(false, false, ConfigPath, null, "The DrareTor connector was not found next to Studio, so Codex was not configured.")
            : CodexRegistration.Register(path, ConfigPath);
    }

    /// <summary>
    /// The absolute command Codex should run: the shared on-disk copy once one exists,
    /// otherwise wherever Studio's own connector lives. Read-only; publishing stays in
    /// <see cref="EnsureStableConnector"/>.
    /// </summary>
    public string? RegisteredConnectorPath
        => StableConnector.Exists ? StableConnector.ExecutablePath : _connectorPath();

    public StableConnectorLocation StableConnector => new(AgentBridgeDiscovery.EffectiveRoot);

    /// <summary>
    /// Publishes this Studio instance's connector to the one fixed location.
    /// Returns whether a current copy is in place.
    /// </summary>
    public bool EnsureStableConnector(out string? error)
    {
        var source = _connectorPath();
        var available = string.IsNullOrWhiteSpace(source)
            ? null
            : Path.GetDirectoryName(source);
        return StableConnector.EnsureCurrent(available, out error) != StableConnectorRefresh.Failed;
    }

    public ActiveConnectorInspection InspectActiveConnectors()
        => ActiveConnectorInspector.Inspect(AgentBridgeDiscovery.EffectiveRoot, StableConnector.ExecutableHash());

    private string? ExpectedConnectorHash() => StableConnector.ExecutableHash();

    public ConnectorReloadOutcome ReloadConnector()
    {
        var published = EnsureStableConnector(out var publishMessage);
        var outcome = new ConnectorReloadService(
                () => AgentBridgeDiscovery.EffectiveRoot,
                log: ReportReloadStep,
                expectedExecutableHash: ExpectedConnectorHash)
            .Reload();
        if (!published)
            return outcome with
            {
                Success = false,
                Error = publishMessage,
                Messages = outcome.Messages.Concat(new[] { "The connector could not be installed: " + publishMessage }).ToArray()
            };
        return outcome;
    }

    // Writes each reload step to Studio's diagnostics log.
    private static void ReportReloadStep(string eventName, string message)
        => StudioDiagnostics.Current.Information("Agent", eventName, message);

    /// <summary>
    /// True when an active connector other than Studio's own current build is found.
    /// Diagnostics only.
    /// </summary>
    public bool HasOutdatedActiveConnector
    {
        get
        {
            var inspection = InspectActiveConnectors();
            return inspection?.State is ActiveConnectorState.Outdated or ActiveConnectorState.Mixed;
        }
    }

    public CodexLaunchResult LaunchCodex(string? instanceId, string projectPathOrDirectory)
        => Launcher.Launch(instanceId, projectPathOrDirectory);

    /// <summary>True when the client process with the given id is still running.</summary>
    public bool IsClientRunning(int processId) => CodexLaunchService.IsClientRunning(processId);

    public bool ConnectorExists => _connectorPath() is { Length: > 0 } path && File.Exists(path);
}
