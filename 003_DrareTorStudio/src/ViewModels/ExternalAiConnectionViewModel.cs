/*
 * Holds the state behind the settings panel for connecting an external AI client such as Codex to
 * the Studio. The constructor picks a starting client, and each action method follows one pattern.
 * Begin marks the panel busy and clears any earlier failure, the work runs on the thread pool
 * through ExternalAiConnectionService, and the outcome is written to Message together with the
 * failure fields. End then clears busy and calls Refresh. Every Can* property is recomputed from
 * the service and the facts delegate on each read, and RaiseActions makes the view read them again
 * after a selection or busy change.
 */
using System.Collections.ObjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Ai;
using DrareTor.Studio.Services.Codex;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Settings view‑model for external Codex integration. Shows a compact
/// state-driven control panel and a collapsed technical log.
/// </summary>
public sealed partial class ExternalAiConnectionViewModel : ObservableObject
{
    /// <summary>
    /// Thirty-second span kept as a static constant of the class.
    /// </summary>
    private static readonly TimeSpan ReconnectWindow = TimeSpan.FromSeconds(30);

    private readonly ExternalAiConnectionService _service;
    /// <summary>
    /// Delegate read again on every use, so project facts such as ProjectOpen or AiWorkspaceRoot
    /// are always current rather than captured once.
    /// </summary>
    private readonly Func<StudioConnectionFacts> _facts;

    private ExternalAiClientViewModel? _selectedClient;
    private ExternalAiInstanceViewModel? _selectedInstance;
    private ExternalAiState _state;
    private bool _isBusy;
    private bool _isLaunching;
    private bool _isTechnicalVisible;
    /// <summary>
    /// Set to the current time after a successful ReconnectAsync and cleared at the start of each
    /// LaunchAsync.
    /// </summary>
    private DateTimeOffset? _reconnectingSinceUtc;
    /// <summary>
    /// Timestamp and process id of the last client started by LaunchAsync; both are reset to null
    /// and 0 before each launch attempt.
    /// </summary>
    private DateTimeOffset? _clientStartedAtUtc;
    private int _clientProcessId;
    /// <summary>
    /// Plan text returned by the last LaunchCodex call, stored whether or not the launch started.
    /// </summary>
    private string? _lastLaunchPlan;
    /// <summary>
    /// Last action failure. It only ever holds SetupError or LaunchError, or null after a success,
    /// and Begin clears it before the next action runs.
    /// </summary>
    private ExternalAiState? _failureState;
    private string? _failureMessage;

    public ExternalAiConnectionViewModel(
        ExternalAiConnectionService service,
        Func<StudioConnectionFacts> facts,
        ExternalAiClientRegistry? clients = null,
        string? preferredClientId = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _facts = facts ?? throw new ArgumentNullException(nameof(facts));
        // One row per adapter in the given registry, or in the default registry when none is
        // passed.
        Clients = new ObservableCollection<ExternalAiClientViewModel>(
            (clients ?? ExternalAiClients.Default()).Adapters
                .Select(static adapter => new ExternalAiClientViewModel(adapter)));
        // Starting client, in this order: an exact ordinal match on preferredClientId, then the
        // first client whose Found is true, then the first client, else null. The field is
        // assigned directly, so the setter's SelectClient call is not made for this initial
        // choice.
        _selectedClient = Clients.FirstOrDefault(client =>
                string.Equals(client.Id, preferredClientId, StringComparison.Ordinal))
            ?? Clients.FirstOrDefault(client => client.Found)
            ?? Clients.FirstOrDefault();
        Refresh();
    }

    public ObservableCollection<ExternalAiClientViewModel> Clients { get; }

    public ExternalAiClientViewModel? SelectedClient
    {
        get => _selectedClient;
        set
        {
            // SetProperty returns false when the value is unchanged, so picking the same client
            // again neither calls the service nor raises notifications.
            if (!SetProperty(ref _selectedClient, value))
            {
                return;
            }
            if (value is not null)
            {
                // Informs the service of the new client; its out result is discarded. A null
                // selection is not passed to the service.
                _service.SelectClient(value.Id, out _);
            }
            // These texts and the action flags all derive from SelectedClient, so each is
            // re-announced after a change.
            OnPropertyChanged(nameof(CapabilityLines));
            OnPropertyChanged(nameof(ClientStatusText));
            OnPropertyChanged(nameof(McpHintText));
            RaiseActions();
        }
    }

    public IReadOnlyList<string> CapabilityLines => SelectedClient?.CapabilityLines ?? [];

    public string ClientStatusText => SelectedClient?.Status ?? string.Empty;

    public string McpHintText =>
        SelectedClient?.Adapter.McpConfigurationHint(_facts.Invoke().AiWorkspaceRoot) ?? string.Empty;

    public bool HasMcpHint => !string.IsNullOrWhiteSpace(McpHintText);

    /// <summary>Instances the user can choose; filled from the Agent's own registry.</summary>
    public ObservableCollection<ExternalAiInstanceViewModel> Instances { get; } = new();

    public ExternalAiInstanceViewModel? SelectedInstance
    {
        get => _selectedInstance;
        set
        {
            // Only an explicit user choice is remembered for the rest of the
            // session; the Agent-persisted choice is read from its preferences.
            if (value is not null)
            {
                // Only a non-null choice is recorded, so setting null keeps the last id the user
                // picked.
                _instanceChosenByTheUser = value.InstanceId;
            }

            // The selection is stored even when it equals the current value.
            SetSelection(value);
        }
    }

    public ExternalAiState State
    {
        get => _state;
        private set
        {
            // StateName is derived from State, so it is raised only when State actually changes.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StateName));
            }
        }
    }

    public string StateName => State.ToString();

    public DateTimeOffset? LastToolCallUtc { get; private set; }

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private string _statusHint = string.Empty;
    public string StatusHint
    {
        get => _statusHint;
        private set => SetProperty(ref _statusHint, value);
    }

    /// <summary>Structured human-readable status summary.</summary>
    public string CodexText { get; private set; } = string.Empty;

    /// <summary>Structured Studio session summary.</summary>
    public string StudioText { get; private set; } = string.Empty;

    /// <summary>Structured project summary.</summary>
    public string ProjectText { get; private set; } = string.Empty;

    /// <summary>Structured connector install summary.</summary>
    public string ConnectorText { get; private set; } = string.Empty;

    /// <summary>Structured Codex config registration summary.</summary>
    public string ConfigText { get; private set; } = string.Empty;

    /// <summary>Structured AI workspace summary.</summary>
    public string WorkspaceText { get; private set; } = string.Empty;

    /// <summary>Hint for the instance selector.</summary>
    public string InstancesHint { get; private set; } = string.Empty;

    /// <summary>
    /// Starts as null until something assigns it; HasMessage treats null and whitespace alike as no
    /// message.
    /// </summary>
    private string _message;
    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>Detailed log; shown only when the user opens it.</summary>
    public string TechnicalDetails { get; private set; } = string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Busy changes affect IsIdle and almost every Can* flag, so both are raised only on a
            // real change.
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsIdle));
            RaiseActions();
        }
    }

    public bool IsIdle => !IsBusy;

    public bool IsLaunching
    {
        get => _isLaunching;
        private set
        {
            // CanLaunch reads IsLaunching, so the action flags are raised again whenever it flips.
            if (SetProperty(ref _isLaunching, value))
            {
                RaiseActions();
            }
        }
    }

    public bool IsTechnicalVisible
    {
        get => _isTechnicalVisible;
        private set => SetProperty(ref _isTechnicalVisible, value);
    }

    public bool IsCodexFound { get; private set; }

    public bool CanConfigure => IsIdle && _service.ConnectorExists;
    /// <summary>
    /// Asks the service for the registration status on every read; true only when a connector
    /// exists and is registered but outdated.
    /// </summary>
    public bool CanRepairConnector => IsIdle && _service.ConnectorExists
                                             && _service.InspectRegistration().Status == ConnectorRegistrationStatus.RegisteredOutdated;
    /// <summary>
    /// Every condition must hold: idle, not already launching, client found, access allowed,
    /// configured, a current instance known and a project open.
    /// </summary>
    public bool CanLaunch => IsIdle && !IsLaunching
                                    && IsCodexFound
                                    && _service.Preferences.AllowsAccess
                                    && _service.IsConfigured
                                    && _service.CurrentInstance is not null
                                    && _facts.Invoke().ProjectOpen;
    public bool CanReconnect => IsIdle && !_service.Preferences.AccessRevoked
                                        && _service.ConnectorExists;
    /// <summary>
    /// Both properties inspect the active connectors anew on each read, so their values are
    /// refreshed whenever RaiseActions fires.
    /// </summary>
    public bool CanReloadConnector => IsIdle && _service.InspectActiveConnectors().HasOutdated;
    public int OutdatedConnectorCount => _service.InspectActiveConnectors().Outdated.Count;
    public bool CanSelectInstance => IsIdle && SelectedInstance is not null;
    /// <summary>
    /// Revoke stays available after access is revoked, so the revoked state itself can be acted on
    /// again.
    /// </summary>
    public bool CanRevoke => IsIdle && (_service.Preferences.Enabled || _service.Preferences.AccessRevoked);
    public bool CanEnable => IsIdle && !_service.Preferences.AllowsAccess;
    public bool CanPrepareWorkspace =>
        IsIdle && _facts.Invoke().ProjectOpen && !string.IsNullOrEmpty(_facts.Invoke().ProjectDirectory);

    public bool CanOpenApplication => IsIdle && SelectedClient?.CanOpenApplication == true;

    public bool CanOpenProject => IsIdle && _facts.Invoke().ProjectOpen
                                  && SelectedClient?.CanOpenProject == true;

    public bool CanCreateSession => IsIdle && _facts.Invoke().ProjectOpen
                                    && SelectedClient?.CanCreateSession == true;

    public bool CanConfigureClient => IsIdle && SelectedClient?.CanConfigureMachine == true;

    public bool CanCheckConnection => IsIdle;

    public async Task PrepareWorkspaceAsync()
    {
        // The guard repeats the Can* check because the method can be called directly, not only
        // through an enabled button.
        if (!CanPrepareWorkspace) return;
        Begin();
        try
        {
            // Null from PrepareWorkspace means there was no project. In that case only a message
            // is shown and no failure is recorded, since Begin has already cleared the old one.
            AgentWorkspacePreparation? preparation = await Task.Run(() => _service.PrepareWorkspace());
            if (preparation is null)
            {
                Message = LocalizationService.Get("ExternalAiWorkspaceNoProject");
                return;
            }

            if (preparation.Success)
            {
                _failureState = null;
                _failureMessage = null;
                Message = LocalizationService.Get("ExternalAiWorkspaceReadyFormat", preparation.WorkspaceRoot);
            }
            else
            {
                // A failed preparation is stored as SetupError, with the service's error text as
                // the failure message.
                _failureState = ExternalAiState.SetupError;
                _failureMessage = preparation.Error;
                Message = LocalizationService.Get("ExternalAiWorkspaceFailedFormat", preparation.Error ?? string.Empty);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.SetupError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    public Task OpenApplicationAsync() => RunClientActionAsync(
        client => client.OpenApplicationAsync(), "ExternalAiClientOpened");

    public Task OpenProjectAsync() => RunClientActionAsync(
        client => client.OpenProjectAsync(_facts.Invoke().AiWorkspaceRoot
                                          ?? _facts.Invoke().ProjectDirectory ?? string.Empty),
        "ExternalAiClientProjectOpened");

    public Task CreateSessionAsync() => RunClientActionAsync(
        client => client.CreateSessionAsync(_facts.Invoke().AiWorkspaceRoot
                                            ?? _facts.Invoke().ProjectDirectory ?? string.Empty),
        "ExternalAiClientSessionStarted");

    public Task ConfigureClientAsync() => RunClientActionAsync(
        client => client.ConfigureMachineAsync(), "ExternalAiClientConfigured");

    /// <summary>
    /// Builds a one-line summary from three parts: workspace readiness, whether a current instance
    /// exists, and how many sessions have made at least one tool call. All of it runs on the
    /// calling thread, and exceptions are not caught, so they pass to the caller after End.
    /// </summary>
    public async Task CheckConnectionAsync()
    {
        if (!CanCheckConnection) return;
        Begin();
        try
        {
            var facts = _facts.Invoke();
            // Example: three sessions with tool call counts 0, 2 and 5 give "2".
            int sessionsWithCalls = _service.Sessions().Count(session => session.ToolCallCount > 0);
            string studio = _service.CurrentInstance is null
                ? LocalizationService.Get("ExternalAiStudioNotRunning")
                : LocalizationService.Get("ExternalAiBridgeServing");
            Message = LocalizationService.Get(
                "ExternalAiCheckResultFormat",
                facts.AiWorkspaceReady
                    ? LocalizationService.Get("ExternalAiWorkspaceStateReady")
                    : LocalizationService.Get("ExternalAiWorkspaceStateMissing"),
                studio,
                sessionsWithCalls.ToString());
        }
        finally
        {
            End();
        }
    }

    private async Task RunClientActionAsync(
        Func<IExternalAiClientAdapter, Task<ExternalAiClientActionResult>> action,
        string successKey)
    {
        // Captures the client before any await, so a selection change during the action cannot
        // redirect it to another adapter.
        ExternalAiClientViewModel? client = SelectedClient;
        if (client is null || !IsIdle) return;
        Begin();
        try
        {
            // The adapter action itself runs on the thread pool, and its result decides between
            // success and LaunchError.
            ExternalAiClientActionResult result = await Task.Run(() => action(client.Adapter));
            if (result.Success)
            {
                _failureState = null;
                _failureMessage = null;
                // The success text is the localized key plus the optional detail, separated by one
                // space.
                Message = LocalizationService.Get(successKey)
                          + (string.IsNullOrEmpty(result.Detail) ? string.Empty : " " + result.Detail);
            }
            else
            {
                _failureState = ExternalAiState.LaunchError;
                _failureMessage = result.Message;
                // Supported failures are wrapped in the localized failure format; unsupported ones
                // show the adapter's message as it is.
                Message = result.Supported
                    ? LocalizationService.Get("ExternalAiClientActionFailedFormat", result.Message)
                    : result.Message;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.LaunchError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    // ---- view-model commands ----

    public void ToggleTechnicalDetails() => IsTechnicalVisible = !IsTechnicalVisible;

    public void RevealTechnicalDetails() => IsTechnicalVisible = true;

    public void ReportFailure(string message)
    {
        _failureState = ExternalAiState.SetupError;
        _failureMessage = message;
        Message = message;
        Refresh();
    }

    public async Task ConfigureAsync()
    {
        if (!CanConfigure) return;
        Begin();
        try
        {
            (bool enable, string message) = await Task.Run(() =>
            {
                // If enabling fails, ConfigureCodex is never called and the enable error becomes
                // the message.
                if (!_service.Enable(out string? enableError))
                {
                    return (false, enableError);
                }
                CodexRegistrationResult registration = _service.ConfigureCodex();
                // Registration success and message decide the result once Enable has succeeded.
                return (registration.Success, registration.Message);
            });
            _failureState = enable ? null : ExternalAiState.SetupError;
            _failureMessage = enable ? null : message;
            Message = message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.SetupError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    public async Task LaunchAsync()
    {
        // IsLaunching is set before Begin, so CanLaunch turns false at once and a second call
        // returns here.
        if (!CanLaunch || IsLaunching) return;
        IsLaunching = true;
        Begin();
        try
        {
            // Facts and the instance id are captured before the thread-pool work starts.
            StudioConnectionFacts facts = _facts.Invoke();
            string? instanceId = _service.CurrentInstance?.InstanceId;
            // Old client tracking is reset first, so a failed launch leaves no stale process id,
            // start time or reconnect time.
            _clientProcessId = 0;
            _clientStartedAtUtc = null;
            _reconnectingSinceUtc = null;
            CodexLaunchResult result = await Task.Run(() =>
                _service.LaunchCodex(instanceId, facts.ProjectFilePath));
            _lastLaunchPlan = result.Plan;
            if (result.Started)
            {
                _failureState = null;
                _failureMessage = null;
                // Process id and start time are kept only when the client actually started.
                _clientProcessId = result.ProcessId;
                _clientStartedAtUtc = DateTimeOffset.UtcNow;
                Message = LocalizationService.Get("ExternalAiLaunchStarted")
                          + (string.IsNullOrEmpty(result.Warning) ? string.Empty : " " + result.Warning);
            }
            else
            {
                // Two statuses get dedicated localized texts; any other status uses the launcher's
                // own error, or an empty string when that is null.
                string error = result.Status switch
                {
                    CodexLaunchStatus.CliNotFound => LocalizationService.Get("ExternalAiCodexNotFound"),
                    CodexLaunchStatus.ProjectDirectoryMissing => LocalizationService.Get("ExternalAiLaunchNoProject"),
                    _ => result.Error ?? string.Empty,
                };
                _failureState = ExternalAiState.LaunchError;
                _failureMessage = error;
                Message = LocalizationService.Get("ExternalAiLaunchFailedFormat", error);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.LaunchError;
            _failureMessage = exception.Message;
            Message = LocalizationService.Get("ExternalAiLaunchFailedFormat", exception.Message);
        }
        finally
        {
            // IsLaunching is cleared before End, so Refresh and the raised flags already see the
            // launch as finished.
            IsLaunching = false;
            End();
        }
    }

    public async Task ReconnectAsync()
    {
        if (!CanReconnect) return;
        Begin();
        try
        {
            // Turns the bool-with-out-message result into a single value: null on success,
            // otherwise the service's message.
            string? error = await Task.Run(() => _service.Reconnect(out string? message) ? null : message);
            if (error is null)
            {
                // Stamps when reconnecting began, for later state evaluation.
                _reconnectingSinceUtc = DateTimeOffset.UtcNow;
                _failureState = null;
                _failureMessage = null;
                Message = LocalizationService.Get("ExternalAiReconnected");
            }
            else
            {
                _failureState = ExternalAiState.SetupError;
                _failureMessage = error;
                Message = error;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.SetupError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    public async Task ReloadConnectorAsync()
    {
        // Checks only IsIdle, not CanReloadConnector, so a direct call reloads even when nothing
        // is outdated.
        if (!IsIdle) return;
        Begin();
        try
        {
            ConnectorReloadOutcome outcome = await Task.Run(() => _service.ReloadConnector());
            // A failed reload with a null Error records no failure state; only a failure that
            // carries an error becomes SetupError.
            _failureState = outcome.Success ? null
                : outcome.Error is null ? null : ExternalAiState.SetupError;
            _failureMessage = outcome.Success ? null : outcome.Error;
            // All outcome messages are joined with single spaces; an empty list gives an empty
            // message.
            Message = string.Join(" ", outcome.Messages);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.SetupError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    public async Task RepairConnectorAsync()
    {
        // Checks that a connector exists but not its registration status, so the repair reruns
        // ConfigureCodex for any existing connector.
        if (!IsIdle || !_service.ConnectorExists) return;
        Begin();
        try
        {
            CodexRegistrationResult result = await Task.Run(() => _service.ConfigureCodex());
            _failureState = result.Success ? null : ExternalAiState.SetupError;
            _failureMessage = result.Success ? null : result.Message;
            Message = result.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _failureState = ExternalAiState.SetupError;
            _failureMessage = exception.Message;
            Message = exception.Message;
        }
        finally
        {
            End();
        }
    }

    public async Task SelectInstanceAsync()
    {
        // The pattern both requires and captures the selection, so the background call uses the
        // instance chosen at this moment.
        if (!CanSelectInstance || SelectedInstance is not { } selected) return;
        Begin();
        try
        {
            string? error = await Task.Run(() => _service.SelectInstance(selected.InstanceId, out string? message) ? null : message);
            _failureState = error is null ? null : ExternalAiState.SetupError;
            _failureMessage = error;
            // On success the message names the chosen instance id.
            Message = error ?? LocalizationService.Get("ExternalAiSelectedFormat", selected.InstanceId);
        }
        finally
        {
            End();
        }
    }

    public async Task RevokeAsync()
    {
        if (!CanRevoke) return;
        Begin();
        try
        {
            string? error = await Task.Run(() => _service.RevokeAccess(out string? message) ? null : message);
            _failureState = error is null ? null : ExternalAiState.SetupError;
            _failureMessage = error;
            Message = error ?? LocalizationService.Get("ExternalAiRevoked");
        }
        finally
        {
            End();
        }
    }

    public async Task EnableAsync()
    {
        // Checks only IsIdle, not CanEnable, so enabling can be requested even when access is
        // already allowed.
        if (!IsIdle) return;
        Begin();
        try
        {
            string? error = await Task.Run(() => _service.Enable(out string? message) ? null : message);
            _failureState = error is null ? null : ExternalAiState.SetupError;
            _failureMessage = error;
            Message = error ?? LocalizationService.Get("ExternalAiEnabled");
        }
        finally
        {
            End();
        }
    }

    // ---- state and UI plumbing ----

    private string? _instanceChosenByTheUser;

    /// <summary>
    /// Opens each action: marks the panel busy and drops the previous failure, so a stale error
    /// does not outlive a new attempt.
    /// </summary>
    private void Begin()
    {
        IsBusy = true;
        if (_failureState is ExternalAiState.SetupError or ExternalAiState.LaunchError)
        {
            _failureState = null;
            _failureMessage = null;
        }
    }

    /// <summary>
    /// Closes each action. Busy is cleared before Refresh, so Refresh sees the panel as idle.
    /// </summary>
    private void End()
    {
        IsBusy = false;
        Refresh();
    }

    /// <summary>
    /// Announces every derived action flag together, plus the MCP hint, since all of them depend on
    /// the busy flag, the selection or service state.
    /// </summary>
    private void RaiseActions()
    {
        OnPropertyChanged(nameof(CanConfigure));
        OnPropertyChanged(nameof(CanRepairConnector));
        OnPropertyChanged(nameof(CanReloadConnector));
        OnPropertyChanged(nameof(OutdatedConnectorCount));
        OnPropertyChanged(nameof(CanLaunch));
        OnPropertyChanged(nameof(CanReconnect));
        OnPropertyChanged(nameof(CanSelectInstance));
        OnPropertyChanged(nameof(CanRevoke));
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanPrepareWorkspace));
        OnPropertyChanged(nameof(CanOpenApplication));
        OnPropertyChanged(nameof(CanOpenProject));
        OnPropertyChanged(nameof(CanCreateSession));
        OnPropertyChanged(nameof(CanConfigureClient));
        OnPropertyChanged(nameof(CanCheckConnection));
        OnPropertyChanged(nameof(McpHintText));
        OnPropertyChanged(nameof(HasMcpHint));
    }

    /// <summary>
    /// Stores the instance and announces it along with CanSelectInstance, which depends on the
    /// selection being non-null.
    /// </summary>
    private void SetSelection(ExternalAiInstanceViewModel? item)
    {
        _selectedInstance = item;
        OnPropertyChanged(nameof(SelectedInstance));
        OnPropertyChanged(nameof(CanSelectInstance));
    }

    /// <summary>
    /// Maps a state to its localization key. Any value not listed, LaunchError included, falls
    /// through to the launch-error key.
    /// </summary>
    private static string StateKey(ExternalAiState state) => state switch
    {
        ExternalAiState.IntegrationOff => "ExternalAiStateIntegrationOff",
        ExternalAiState.SetupRequired => "ExternalAiStateSetupRequired",
        ExternalAiState.ConnectorOutdated => "ExternalAiStateConnectorOutdated",
        ExternalAiState.ActiveConnectorOutdated => "ExternalAiStateActiveOutdated",
        ExternalAiState.ReadyToConnect => "ExternalAiStateReadyToConnect",
        ExternalAiState.ClientStarting => "ExternalAiStateClientStarting",
        ExternalAiState.ClientConnected => "ExternalAiStateClientConnected",
        ExternalAiState.StudioExpected => "ExternalAiStateStudioExpected",
        ExternalAiState.ProjectNotOpen => "ExternalAiStateProjectNotOpen",
        ExternalAiState.Reconnecting => "ExternalAiStateReconnecting",
        ExternalAiState.ProjectContextChanged => "ExternalAiStateProjectContextChanged",
        ExternalAiState.InstanceChoiceRequired => "ExternalAiStateInstanceChoiceRequired",
        ExternalAiState.AccessRevoked => "ExternalAiStateAccessRevoked",
        ExternalAiState.SetupError => "ExternalAiStateSetupError",
        _ => "ExternalAiStateLaunchError",
    };
}
