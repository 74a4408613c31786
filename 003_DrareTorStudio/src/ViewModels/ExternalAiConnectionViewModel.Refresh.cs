using System.Text;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.ViewModels;

public sealed partial class ExternalAiConnectionViewModel
{
    /// <summary>
    /// Reads the bridge, the connector, Codex's registration, the live Studio instances
    /// and the sessions once, and derives the panel's state and texts from that one reading.
    /// </summary>
    public void Refresh()
    {
        // Every source is read once here, so the state and all texts below come from the same
        // reading.
        var facts = _facts.Invoke();
        var preferences = _service.Preferences;
        var codex = _service.FindCodex();
        var registration = _service.InspectRegistration();
        var active = _service.InspectActiveConnectors();
        var current = _service.CurrentInstance;
        var live = _service.LiveInstances();
        var sessions = _service.Sessions();
        var now = DateTimeOffset.UtcNow;

        IsCodexFound = codex is not null;
        // Max over an empty sequence of nullable values gives null, so LastToolCallUtc is null
        // until some session has made a tool call.
        LastToolCallUtc = sessions
            .Where(session => session.ToolCallCount > 0)
            .Select(session => (DateTimeOffset?)session.LastActivityUtc)
            .Max();

        // This runs before the state is derived because it clears a user choice whose instance is
        // gone, and that choice is read just below.
        RefillInstances(live, current, preferences);

        // A process id of 0 or less means no launched client. A client that is not running loses
        // its start time, so ClientStarting cannot show for a process that has ended.
        var clientRunning = _clientProcessId > 0 && _service.IsClientRunning(_clientProcessId);
        if (!clientRunning)
        {
            _clientStartedAtUtc = null;
        }

        // && binds tighter than ||: reconnecting ends once this Studio serves again, or when the
        // window since it began has passed.
        if (current is not null || _reconnectingSinceUtc is { } since && now - since > ReconnectWindow)
        {
            _reconnectingSinceUtc = null;
        }

        var chosen = _instanceChosenByTheUser ?? preferences.PreferredInstanceId;
        // The first matching arm wins, so the order sets priority: a recorded failure overrides
        // everything, then access, setup, connector versions, project and instance checks.
        State = _failureState switch
        {
            { } failure => failure,
            _ when preferences.AccessRevoked => ExternalAiState.AccessRevoked,
            _ when !preferences.Enabled => ExternalAiState.IntegrationOff,
            _ when !_service.ConnectorExists
                   || registration.Status is ConnectorRegistrationStatus.NotRegistered or ConnectorRegistrationStatus.Unreadable
                => ExternalAiState.SetupRequired,
            _ when registration.Status == ConnectorRegistrationStatus.RegisteredOutdated => ExternalAiState.ConnectorOutdated,
            _ when active.HasOutdated => ExternalAiState.ActiveConnectorOutdated,
            _ when !facts.ProjectOpen => ExternalAiState.ProjectNotOpen,
            _ when current is null && _reconnectingSinceUtc is not null => ExternalAiState.Reconnecting,
            _ when current is null => ExternalAiState.StudioExpected,
            _ when live.Count > 1 && !live.Any(record => string.Equals(record.InstanceId, chosen, StringComparison.Ordinal))
                => ExternalAiState.InstanceChoiceRequired,
            _ when _service.ContextMoved => ExternalAiState.ProjectContextChanged,
            _ when sessions.Count > 0 => ExternalAiState.ClientConnected,
            _ when clientRunning && _clientStartedAtUtc is not null => ExternalAiState.ClientStarting,
            _ => ExternalAiState.ReadyToConnect,
        };

        StatusText = LocalizationService.Get(StateKey(State));
        // The failure message replaces the state's hint only while a failure is set and the
        // message is not blank.
        StatusHint = _failureState is not null && !string.IsNullOrWhiteSpace(_failureMessage)
            ? _failureMessage!
            : LocalizationService.Get(StateKey(State) + "Hint");

        CodexText = codex is null
            ? LocalizationService.Get("ExternalAiCodexNotFound")
            : $"{codex.Path} ({codex.KindName})";
        StudioText = current is null
            ? _service.BridgeError is { Length: > 0 } bridgeError
                ? LocalizationService.Get("ExternalAiStudioNotRunning") + " " + bridgeError
                : LocalizationService.Get("ExternalAiStudioNotRunning")
            : $"{LocalizationService.Get("ExternalAiBridgeServing")} {current.Endpoint} · {current.InstanceId} · {sessions.Count} session(s)";
        ProjectText = facts.ProjectOpen
            ? $"{facts.ProjectId} · {facts.ProjectFilePath}"
            : LocalizationService.Get("ExternalAiStateProjectNotOpen");
        ConnectorText = _service.ConnectorExists
            ? $"{_service.RegisteredConnectorPath} · {_service.Contract.Describe()}"
              + (active.Connectors.Count == 0 ? string.Empty : $" · {active.CurrentCount} current, {active.Outdated.Count} outdated running")
            : LocalizationService.Get("ExternalAiConnectorMissing");
        ConfigText = $"{registration.Status}: {registration.ConfigPath}"
                     + (registration.RegisteredCommand is { Length: > 0 } command ? $" → {command}" : string.Empty)
                     + (registration.Error is { Length: > 0 } error ? $" ({error})" : string.Empty);
        // The workspace root falls back to the project directory, then to an empty text.
        WorkspaceText = facts.AiWorkspaceReady
            ? facts.AiWorkspaceRoot ?? facts.ProjectDirectory ?? string.Empty
            : facts.AiWorkspaceError ?? LocalizationService.Get("ExternalAiWorkspaceStateMissing");
        InstancesHint = live.Count > 1
            ? LocalizationService.Get("ExternalAiInstancesChooseFormat", live.Count)
            : string.Empty;
        // Describe prints State, so it must run after State is set above.
        TechnicalDetails = Describe(facts, preferences, registration, active, current, live, sessions, codex);

        OnPropertyChanged(nameof(IsCodexFound));
        OnPropertyChanged(nameof(LastToolCallUtc));
        OnPropertyChanged(nameof(CodexText));
        OnPropertyChanged(nameof(StudioText));
        OnPropertyChanged(nameof(ProjectText));
        OnPropertyChanged(nameof(ConnectorText));
        OnPropertyChanged(nameof(ConfigText));
        OnPropertyChanged(nameof(WorkspaceText));
        OnPropertyChanged(nameof(InstancesHint));
        OnPropertyChanged(nameof(TechnicalDetails));
        OnPropertyChanged(nameof(HasMessage));
        RaiseActions();
    }

    /// <summary>
    /// Keeps the list in step with the live instances. The user's own choice stays
    /// selected while that instance lives; otherwise the remembered one, then this Studio.
    /// </summary>
    private void RefillInstances(
        IReadOnlyList<AgentBridgeRecord> live,
        AgentBridgeRecord? current,
        AgentIntegrationPreferences preferences)
    {
        var ids = live.Select(record => record.InstanceId).ToArray();
        // The list is rebuilt only when the ids differ in order or content, or when the current
        // flag moved. An unchanged list keeps its item objects and so its selection.
        if (!Instances.Select(item => item.InstanceId).SequenceEqual(ids, StringComparer.Ordinal)
            || Instances.Any(item => item.IsCurrent != string.Equals(item.InstanceId, current?.InstanceId, StringComparison.Ordinal)))
        {
            Instances.Clear();
            foreach (var record in live)
            {
                Instances.Add(new ExternalAiInstanceViewModel(
                    record, string.Equals(record.InstanceId, current?.InstanceId, StringComparison.Ordinal)));
            }
        }

        if (_instanceChosenByTheUser is not null && !ids.Contains(_instanceChosenByTheUser, StringComparer.Ordinal))
        {
            _instanceChosenByTheUser = null;
        }

        // Order of preference: the user's choice, the remembered instance, this Studio; failing
        // all, the current item, or null when there is none.
        var wanted = _instanceChosenByTheUser ?? preferences.PreferredInstanceId ?? current?.InstanceId;
        var selection = Instances.FirstOrDefault(item => string.Equals(item.InstanceId, wanted, StringComparison.Ordinal))
                        ?? Instances.FirstOrDefault(item => item.IsCurrent);
        // Items are compared by reference, so after a rebuild the selection is always set again on
        // the new item.
        if (!ReferenceEquals(selection, _selectedInstance))
        {
            SetSelection(selection);
        }
    }

    private string Describe(
        StudioConnectionFacts facts,
        AgentIntegrationPreferences preferences,
        ConnectorRegistrationInspection registration,
        ActiveConnectorInspection active,
        AgentBridgeRecord? current,
        IReadOnlyList<AgentBridgeRecord> live,
        IReadOnlyList<AgentSessionView> sessions,
        CodexCliInstallation? codex)
    {
        var text = new StringBuilder();
        text.AppendLine($"state: {State}");
        text.AppendLine($"access: enabled={preferences.Enabled}, revoked={preferences.AccessRevoked}, preferred instance={preferences.PreferredInstanceId ?? "(none)"}");
        text.AppendLine($"bridge: running={_service.BridgeRunning}, endpoint={current?.Endpoint ?? "(none)"}, error={_service.BridgeError ?? "(none)"}");
        text.AppendLine($"contract: {_service.Contract.Describe()}");
        text.AppendLine($"connector: {_service.ConnectorPath ?? "(none)"}; registered path: {_service.RegisteredConnectorPath ?? "(none)"}");
        text.AppendLine($"codex config: {registration.ConfigPath} — {registration.Status}, command={registration.RegisteredCommand ?? "(none)"}");
        text.AppendLine($"running connectors: {active.State}, {active.Connectors.Count} total, {active.Outdated.Count} outdated");
        foreach (var record in active.Outdated)
        {
            text.AppendLine($"  outdated pid {record.ProcessId}: {record.ExecutablePath}");
        }

        text.AppendLine($"codex cli: {codex?.Path ?? "(not found)"}");
        text.AppendLine($"project: {(facts.ProjectOpen ? facts.ProjectFilePath : "(none)")}, context={facts.ContextToken}");
        text.AppendLine($"workspace: {facts.AiWorkspaceRoot ?? "(none)"}, ready={facts.AiWorkspaceReady}{(facts.AiWorkspaceError is { } error ? ", " + error : string.Empty)}");
        text.AppendLine($"studio instances: {live.Count}");
        foreach (var record in live)
        {
            text.AppendLine($"  {record.InstanceId} pid {record.ProcessId} {record.Endpoint} {record.ProjectPath}");
        }

        text.AppendLine($"sessions: {sessions.Count}");
        foreach (var session in sessions)
        {
            text.AppendLine($"  {session.ClientName} ({session.Protocol}) {session.ToolCallCount} call(s), last {session.LastActivityUtc:u}");
        }

        if (_clientProcessId > 0)
        {
            text.AppendLine($"launched client: pid {_clientProcessId}, started {_clientStartedAtUtc?.ToString("u") ?? "(ended)"}");
        }

        if (!string.IsNullOrEmpty(_lastLaunchPlan))
        {
            text.AppendLine($"last launch: {_lastLaunchPlan}");
        }

        // TrimEnd drops the last line break that AppendLine adds.
        return text.ToString().TrimEnd();
    }
}
