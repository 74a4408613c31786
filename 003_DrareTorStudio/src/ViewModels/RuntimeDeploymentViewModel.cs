/*
 * Runs deployment and engine operations against the selected runtime target, reporting each
 * through Phase, Progress, StatusMessage and LastError. Nearly every operation goes through
 * RunAsync. RunAsync refuses when no target is selected or another run is active, sets the phase,
 * and turns the operation's returned text or exception into the status fields. Phase drives IsBusy
 * and, through RaiseCommandsChanged, the CanExecute of every command. Steps that change the remote
 * runtime (activation, start, stop, restart, rollback) ignore cancellation and reload the remote
 * state before reporting a failure. Building, confirming, saving fingerprints, going online and
 * localizing are supplied as delegates; the dialogs for engine archive, credentials and
 * diagnostics are requested through events.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DrareTor.ProjectModel;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The deployment panel for the project's remote runtime targets: it checks a target's Runtime Agent, stages and
/// activates the built package, starts, stops, restarts and rolls back the runtime, goes online, and installs the
/// engine over SSH. The Control Center runs its node actions through the same methods.
/// </summary>
public sealed class RuntimeDeploymentViewModel : ObservableObject
{
    private readonly IRuntimeManagementClient _client;
    private readonly IRuntimeSshDeploymentService _ssh;
    private readonly Func<CancellationToken, Task<string?>> _buildPackage;
    /// <summary>
    /// Receives a title and a message; returning false makes an operation end with "Cancelled."
    /// instead of an error, with nothing changed on the target.
    /// </summary>
    private readonly Func<string, string, bool> _confirm;
    private readonly Func<RuntimeTargetDefinition, string, CancellationToken, Task> _saveSshFingerprint;
    private readonly Func<RuntimeTargetDefinition, string, CancellationToken, Task> _saveManagementFingerprint;
    private readonly Func<RuntimeTargetDefinition, CancellationToken, Task> _connectOnline;
    private readonly Func<CancellationToken, Task> _disconnectOnline;
    private readonly Func<string, string> _localize;
    /// <summary>
    /// Holds only the AsyncRelayCommands created by Command; the RelayCommands are refreshed
    /// separately in RaiseCommandsChanged.
    /// </summary>
    private readonly List<AsyncRelayCommand> _commands = new();
    /// <summary>
    /// Source of the run in progress, set and cleared only by RunAsync; CancelCommand cancels it,
    /// and while idle it is null, so Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _operation;
    private RuntimeTargetDefinition? _selectedTarget;
    private RuntimeDeploymentOperationPhase _phase;
    private double _progress;
    private string? _statusMessage;
    private string _lastError = string.Empty;
    private RuntimeManagementStatus? _status;

    public RuntimeDeploymentViewModel(
        IRuntimeManagementClient client,
        IRuntimeSshDeploymentService ssh,
        Func<CancellationToken, Task<string?>> buildPackage,
        Func<string, string, bool> confirm,
        Func<RuntimeTargetDefinition, string, CancellationToken, Task> saveSshFingerprint,
        Func<RuntimeTargetDefinition, string, CancellationToken, Task> saveManagementFingerprint,
        Func<RuntimeTargetDefinition, CancellationToken, Task> connectOnline,
        Func<CancellationToken, Task> disconnectOnline,
        Func<string, string> localize)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ssh = ssh ?? throw new ArgumentNullException(nameof(ssh));
        // Only the client and the SSH service are null-checked; the delegates are stored as given.
        _buildPackage = buildPackage;
        _confirm = confirm;
        _saveSshFingerprint = saveSshFingerprint;
        _saveManagementFingerprint = saveManagementFingerprint;
        _connectOnline = connectOnline;
        _disconnectOnline = disconnectOnline;
        _localize = localize;

        TestConnectionCommand = Command(TestConnectionAsync);
        TrustCertificateCommand = Command(TrustCertificateAsync);
        TrustHostKeyCommand = Command(TrustHostKeyAsync);
        RefreshCommand = Command(RefreshAsync);
        DeployCommand = Command(DeployProjectAsync);
        StartCommand = Command(StartAsync);
        StopCommand = Command(StopAsync);
        RestartCommand = Command(RestartAsync);
        RollbackCommand = Command(RollbackAsync);
        GoOnlineCommand = Command(GoOnlineAsync);
        // Bypasses RunAsync, so going offline changes neither Phase, Progress nor StatusMessage.
        GoOfflineCommand = Command(() => _disconnectOnline(CancellationToken.None));
        OpenHmiCommand = Command(OpenHmiAsync);
        // Only raises the event; the handler picks the archive and then calls InstallEngineAsync,
        // which does the actual work.
        InstallEngineCommand = new RelayCommand(() => Raise(EngineArchiveRequested), () => SelectedTarget is not null && !IsBusy);
        // Credentials and diagnostics stay available while an operation is busy; they only need a
        // target.
        CredentialsCommand = new RelayCommand(() => Raise(CredentialsRequested), () => SelectedTarget is not null);
        DiagnosticsCommand = new RelayCommand(() => Raise(DiagnosticsRequested), () => SelectedTarget is not null);
        // Cancelling is offered only in the Cancellable phase; Activating, Starting, Stopping,
        // Restarting, RollingBack and EngineSwitching cannot be cancelled from the panel.
        CancelCommand = new RelayCommand(() => _operation?.Cancel(), () => Phase == RuntimeDeploymentOperationPhase.Cancellable);
    }

    /// <summary>The user must enter or change the target's credentials (SSH login, management token).</summary>
    public event EventHandler<RuntimeTargetDefinition>? CredentialsRequested;

    /// <summary>Show the runtime diagnostics of the target.</summary>
    public event EventHandler<RuntimeTargetDefinition>? DiagnosticsRequested;

    /// <summary>Open the target's HMI in a browser at the given address (a one-time console link when the agent issues one).</summary>
    public event EventHandler<string>? OpenHmiRequested;

    /// <summary>Ask the user for the engine bundle to install, then call <see cref="InstallEngineAsync"/>.</summary>
    public event EventHandler<RuntimeTargetDefinition>? EngineArchiveRequested;

    public ObservableCollection<RuntimeTargetDefinition> Targets { get; } = new();
    public ObservableCollection<RuntimeManagementRelease> Releases { get; } = new();
    public ObservableCollection<string> Logs { get; } = new();

    public ICommand TestConnectionCommand { get; }
    public ICommand TrustCertificateCommand { get; }
    public ICommand TrustHostKeyCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DeployCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand RollbackCommand { get; }
    public ICommand GoOnlineCommand { get; }
    public ICommand GoOfflineCommand { get; }
    public ICommand OpenHmiCommand { get; }
    public ICommand InstallEngineCommand { get; }
    public ICommand CredentialsCommand { get; }
    public ICommand DiagnosticsCommand { get; }
    public ICommand CancelCommand { get; }

    public RuntimeTargetDefinition? SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            // A different target discards the status, releases and logs of the previous one, and
            // the commands are re-evaluated for the new selection.
            if (!SetProperty(ref _selectedTarget, value)) return;
            Status = null;
            Releases.Clear();
            Logs.Clear();
            RaiseCommandsChanged();
        }
    }

    public RuntimeDeploymentOperationPhase Phase
    {
        get => _phase;
        private set
        {
            // IsBusy is derived from Phase, so both the flag and every CanExecute are refreshed on
            // each phase change.
            if (!SetProperty(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsBusy));
            RaiseCommandsChanged();
        }
    }

    public bool IsBusy => Phase != RuntimeDeploymentOperationPhase.Idle;

    /// <summary>Upload progress of a stage or an engine install, 0..1.</summary>
    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>What the last operation did; null while nothing ran or after it failed.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string LastError
    {
        get => _lastError;
        private set => SetProperty(ref _lastError, value);
    }

    public RuntimeManagementStatus? Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Replaces the project's runtime targets; keeps the selection when the target is still there.</summary>
    public void SetTargets(IEnumerable<RuntimeTargetDefinition> targets)
    {
        var selectedId = SelectedTarget?.Id;
        Targets.Clear();
        foreach (var target in targets) Targets.Add(target);
        // Keeps the selection by id, else takes the first target, else null. For example, with "b"
        // selected and new targets [a, c], "a" becomes selected.
        SelectedTarget = Targets.FirstOrDefault(target => target.Id == selectedId) ?? Targets.FirstOrDefault();
    }

    /// <summary>Selects the target with <paramref name="targetId"/>; false when the project has none by that id.</summary>
    public bool SelectTarget(string targetId)
    {
        if (Targets.FirstOrDefault(target => string.Equals(target.Id, targetId, StringComparison.Ordinal)) is not { } target)
            return false;
        SelectedTarget = target;
        return true;
    }

    public Task TestConnectionAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        var result = await _client.TestConnectionAsync(target, ct);
        // A failed test becomes an exception, so RunAsync shows the message as LastError, prefixed
        // with the target name.
        if (!result.Success) throw new InvalidOperationException(result.Message);
        Status = await _client.GetStatusAsync(target, ct);
        return result.Message;
    });

    /// <summary>Reads the agent's certificate and, once the user accepts it, pins its fingerprint in the target.</summary>
    public Task TrustCertificateAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        var result = await _client.DiscoverCertificateAsync(target, ct);
        // A missing or empty fingerprint means discovery failed; the result's message becomes the
        // error.
        if (result.LocalCertificateFingerprint is not { Length: > 0 } fingerprint) throw new InvalidOperationException(result.Message);
        if (!_confirm(L("DeploymentTrustCertificateTitle", "Trust the Runtime Agent certificate"),
                $"{target.Name} ({target.Host}:{target.ManagementPort})\nSHA-256: {fingerprint}"))
            return L("DeploymentCancelled", "Cancelled.");
        await _saveManagementFingerprint(target, fingerprint, ct);
        return $"SHA-256 {fingerprint}";
    });

    /// <summary>Reads the node's SSH host key and, once the user accepts it, pins its fingerprint in the target.</summary>
    public Task TrustHostKeyAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        var key = await _ssh.InspectHostKeyAsync(target, ct);
        if (!_confirm(L("DeploymentTrustHostKeyTitle", "Trust the SSH host key"),
                $"{target.Name} ({target.Host}:{target.SshPort})\n{key.Algorithm} {key.KeyLength}\n{key.Sha256Fingerprint}"))
            return L("DeploymentCancelled", "Cancelled.");
        await _saveSshFingerprint(target, key.Sha256Fingerprint, ct);
        return key.Sha256Fingerprint;
    });

    public Task RefreshAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        await LoadStateAsync(target, ct);
        // For example, a running engine on release "r7" gives "Running, release r7"; with no
        // status the message is empty.
        return Status is { } status ? $"{status.Engine.IsRunning switch { true => "Running", false => "Stopped" }}, release {status.CurrentReleaseId}" : string.Empty;
    });

    /// <summary>Builds the project, stages the package on the selected target and activates it.</summary>
    public Task DeployProjectAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        if (!_confirm(L("DeploymentDeployTitle", "Deploy the project"),
                $"{target.Name} ({target.Host})"))
            return L("DeploymentCancelled", "Cancelled.");
        // A null package means the build failed; the problems list has the details.
        var package = await _buildPackage(ct) ?? throw new InvalidOperationException(
            L("DeploymentBuildFailed", "The project did not build; see the problems list."));
        // Progress<double> reports the stage upload into Progress as the package is sent.
        var staged = await _client.StageProjectAsync(target, package, new Progress<double>(value => Progress = value), ct);
        if (!staged.Success || staged.Release is null)
            throw new InvalidOperationException(staged.Error ?? "The Runtime Agent did not stage the package.");

        // After staging succeeds the run can no longer be cancelled. Activation and the reload use
        // CancellationToken.None, so a pending cancel cannot interrupt the target mid-switch.
        Phase = RuntimeDeploymentOperationPhase.Activating;
        var activation = await _client.ActivateProjectAsync(target, staged.Release.Id, CancellationToken.None);
        // The state is reloaded before the success check, so the panel shows the target's real
        // release even when activation failed.
        await LoadStateAsync(target, CancellationToken.None);
        if (!activation.Success) throw new InvalidOperationException(activation.Message);
        return $"{activation.Message} ({activation.ActiveReleaseId})";
    });

    public Task StartAsync() => EngineAsync(RuntimeDeploymentOperationPhase.Starting, _client.StartAsync);

    public Task StopAsync() => EngineAsync(RuntimeDeploymentOperationPhase.Stopping, _client.StopAsync);

    public Task RestartAsync() => EngineAsync(RuntimeDeploymentOperationPhase.Restarting, _client.RestartAsync);

    /// <summary>Returns the selected target to its previous release.</summary>
    public Task RollbackAsync() => RunAsync(RuntimeDeploymentOperationPhase.RollingBack, async (target, _) =>
    {
        if (!_confirm(L("DeploymentRollbackTitle", "Roll back"), $"{target.Name} ({target.Host})"))
            return L("DeploymentCancelled", "Cancelled.");
        var result = await _client.RollbackAsync(target, CancellationToken.None);
        await LoadStateAsync(target, CancellationToken.None);
        if (!result.Success) throw new InvalidOperationException(result.Message);
        return $"{result.Message} ({result.ActiveReleaseId})";
    });

    public Task GoOnlineAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        await _connectOnline(target, ct);
        return $"{target.Name}: online";
    });

    public Task OpenHmiAsync() => RunAsync(RuntimeDeploymentOperationPhase.Cancellable, async (target, ct) =>
    {
        // Falls back to the plain HMI base address when the agent issues no console link.
        var url = await TryCreateLocalConsoleUrlAsync(target, ct) ?? _client.HmiBaseAddress(target).ToString();
        OpenHmiRequested?.Invoke(this, url);
        return url;
    });

    /// <summary>Installs or updates the engine on the selected target from <paramref name="archivePath"/> over SSH.</summary>
    public Task InstallEngineAsync(string archivePath) => RunAsync(RuntimeDeploymentOperationPhase.EngineSwitching, async (target, ct) =>
    {
        if (!_confirm(L("DeploymentInstallEngineTitle", "Install the Runtime engine"),
                $"{target.Name} ({target.Host})\n{Path.GetFileName(archivePath)}"))
            return L("DeploymentCancelled", "Cancelled.");
        // administratorConfirmed is passed as true because the user has just accepted the install
        // dialog.
        var result = await _ssh.InstallOrUpdateEngineAsync(
            target,
            archivePath,
            new Progress<RuntimeSshTransferProgress>(value => Progress = value.Percentage / 100),
            ct,
            administratorConfirmed: true);
        // For example "/path (1024 bytes)", with "; the service was not started" appended when the
        // service did not start.
        return $"{result.RemotePackagePath} ({result.PackageBytes} bytes){(result.ServiceStarted ? string.Empty : "; the service was not started")}";
    });

    /// <summary>
    /// The target's HMI address with a one-time console link from its agent, or null when the agent cannot issue one
    /// (no credentials, offline, or an agent without the route).
    /// </summary>
    public async Task<string?> TryCreateLocalConsoleUrlAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        // Any exception outside the filter still propagates to RunAsync.
        try
        {
            var link = await _client.CreateConsoleLinkAsync(target, cancellationToken);
            return string.IsNullOrWhiteSpace(link.RedeemPath)
                ? null
                : new Uri(_client.HmiBaseAddress(target), link.RedeemPath).ToString();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or InvalidDataException
            or System.Text.Json.JsonException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by Start, Stop and Restart; the engine call and reload ignore cancellation, like the
    /// other steps that change the runtime.
    /// </summary>
    private Task EngineAsync(
        RuntimeDeploymentOperationPhase phase,
        Func<RuntimeTargetDefinition, CancellationToken, Task<RuntimeManagementEngineState>> operation) =>
        RunAsync(phase, async (target, _) =>
        {
            var engine = await operation(target, CancellationToken.None);
            await LoadStateAsync(target, CancellationToken.None);
            // A LastError is reported as a failure only when the engine is not running and the
            // phase is not Stopping; after a stop, an old error on a stopped engine is expected.
            if (engine.LastError is { Length: > 0 } error && !engine.IsRunning && phase != RuntimeDeploymentOperationPhase.Stopping)
                throw new InvalidOperationException(error);
            return engine.IsRunning
                ? $"Running (process {engine.ProcessId}, release {engine.ReleaseId})"
                : "Stopped";
        });

    /// <summary>
    /// Status, releases and the last 200 log lines are fetched one after another. A failure
    /// part-way leaves the new Status next to the old releases or logs.
    /// </summary>
    private async Task LoadStateAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        Status = await _client.GetStatusAsync(target, cancellationToken);
        var releases = await _client.GetReleasesAsync(target, cancellationToken);
        Releases.Clear();
        // Releases are listed newest first by staging time.
        foreach (var release in releases.OrderByDescending(release => release.StagedAtUtc)) Releases.Add(release);
        var logs = await _client.GetLogsAsync(target, 200, cancellationToken);
        Logs.Clear();
        foreach (var line in logs) Logs.Add(line);
    }

    private async Task RunAsync(
        RuntimeDeploymentOperationPhase phase,
        Func<RuntimeTargetDefinition, CancellationToken, Task<string>> operation)
    {
        // Both guards run before any await, so the rejected operation changes no phase and reports
        // only LastError.
        if (SelectedTarget is not { } target)
        {
            StatusMessage = null;
            LastError = L("DeploymentNoTarget", "Select a runtime target first.");
            return;
        }

        if (IsBusy)
        {
            StatusMessage = null;
            LastError = L("DeploymentBusy", "Another deployment operation is still running.");
            return;
        }

        using var operationCancellation = new CancellationTokenSource();
        // _operation is set before Phase, so by the time CancelCommand becomes executable there is
        // a source to cancel.
        _operation = operationCancellation;
        Progress = 0;
        Phase = phase;
        try
        {
            StatusMessage = await operation(target, operationCancellation.Token);
            LastError = string.Empty;
        }
        catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
        {
            StatusMessage = L("DeploymentCancelled", "Cancelled.");
            LastError = string.Empty;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusMessage = null;
            LastError = $"{target.Name}: {exception.Message}";
        }
        finally
        {
            // Cleared before the using block disposes the source, so a later Cancel never reaches
            // a disposed CancellationTokenSource.
            _operation = null;
            Phase = RuntimeDeploymentOperationPhase.Idle;
        }
    }

    private AsyncRelayCommand Command(Func<Task> execute)
    {
        // All async commands share one rule: a target must be selected and nothing may be running.
        var command = new AsyncRelayCommand(execute, () => SelectedTarget is not null && !IsBusy, exception => LastError = exception.Message);
        _commands.Add(command);
        return command;
    }

    private void RaiseCommandsChanged()
    {
        foreach (var command in _commands) command.RaiseCanExecuteChanged();
        // The RelayCommands are declared as ICommand, hence the cast before raising.
        foreach (var command in new[] { InstallEngineCommand, CredentialsCommand, DiagnosticsCommand, CancelCommand })
        {
            (command as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private void Raise(EventHandler<RuntimeTargetDefinition>? handler)
    {
        // Without a selected target the event is not raised at all.
        if (SelectedTarget is { } target) handler?.Invoke(this, target);
    }

    /// <summary>
    /// A localizer that returns the key unchanged means no translation exists; for example, an
    /// unknown "DeploymentBusy" yields the English fallback.
    /// </summary>
    private string L(string key, string fallback) => _localize(key) is var text && text != key ? text : fallback;
}
