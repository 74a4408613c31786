/*
 * Runs the studio's build, local Runtime preview, online connection and local deployment. Each
 * build goes through BuildProjectAsync, which saves the project and then compiles it. Preview
 * start and release build use the package path it returns and stop when it returns null. The
 * online session belongs either to the local preview or to a remote target, as recorded in
 * OnlineConnectionScope. Stopping or losing the preview disconnects that session only in the
 * LocalPreview scope. Runtime and session callbacks pass through OnUi before touching bindable
 * state. Each deployment operation ends in ReportDeploymentAsync, which publishes the result and
 * re-inspects the installation so the Can* flags, reasons and backup list match it.
 */
using System.Windows;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>Build, the local Runtime preview, the online connection and the local and remote deployment.</summary>
public sealed partial class StudioViewModel : ObservableObject
{
    /// <summary>
    /// Replaced as a whole by RefreshDeploymentStatusAsync. It starts empty, so before the first
    /// check RestoreRuntimeAsync has no newest backup to fall back on.
    /// </summary>
    private IReadOnlyList<string> _availableBackups = [];
    /// <summary>
    /// Null means "use the newest". A refresh resets it to null when the chosen backup is no longer
    /// listed.
    /// </summary>
    private string? _selectedBackup;

    /// <summary>The backups of the locally installed runtime, newest first (from the last deployment check).</summary>
    public IReadOnlyList<string> AvailableBackups
    {
        get => _availableBackups;
        private set => SetProperty(ref _availableBackups, value);
    }

    /// <summary>The backup <see cref="RestoreRuntimeCommand"/> restores; the newest when none is chosen.</summary>
    public string? SelectedBackup
    {
        get => _selectedBackup;
        set => SetProperty(ref _selectedBackup, value);
    }

    // ---- build ----

    /// <summary>Saves the project and compiles it into <c>build/project.metapkg</c>; null when it did not build.</summary>
    private async Task<ProjectCompileResult?> BuildProjectAsync(bool showSuccessStatus, bool reportProblems)
    {
        // Nothing is saved or compiled without an open project; the caller gets null like a failed
        // build.
        if (!IsProjectOpen)
        {
            OutputText = Text("BuildNoProject", "Open a project to build it.");
            return null;
        }

        // The compiler reads the project from disk, so it is saved first; a failed save ends the
        // build before any busy status is shown.
        if (!await SaveProjectCoreAsync(showSuccessStatus: false)) return null;

        OperationStatus = Text("BuildRunning", "Building {0}…", ProjectName);
        IsOperationInProgress = true;
        ProjectCompileResult result;
        // The finally block clears the busy indicator even when CompileAsync throws; the exception
        // still reaches the caller.
        try
        {
            var packagePath = Path.Combine(ProjectDirectory, "build", "project.metapkg");
            result = await _compiler.CompileAsync(ProjectDirectory, packagePath);
        }
        finally
        {
            IsOperationInProgress = false;
            OperationStatus = string.Empty;
        }

        // The problems list receives this build's diagnostics, even when there are none.
        if (reportProblems)
        {
            ShowProblems(result.StructuredDiagnostics.Select(ToProblem).ToArray());
        }

        if (!result.IsSuccess)
        {
            // Math.Max keeps the message from reporting zero: a failed result with no
            // Error-severity diagnostic still reads "1 error(s)".
            var errors = result.StructuredDiagnostics.Count(item => item.Severity == DiagnosticSeverity.Error);
            OutputText = Text("BuildFailed", "The build failed with {0} error(s); see the problems list.", Math.Max(errors, 1));
            Notify(StudioNotificationLevel.Error, OutputText);
            BottomPanelRequested?.Invoke(this, new BottomPanelRequestedEventArgs(BottomPanelTarget.Problems));
            return null;
        }

        // Callers that go on to another step pass false, so only the final step of a chain
        // notifies the user.
        if (showSuccessStatus)
        {
            OutputText = Text("BuildSucceeded", "Built {0}.", result.PackagePath!);
            Notify(StudioNotificationLevel.Success, OutputText);
        }

        return result;
    }

    // ---- local runtime preview ----

    private async Task RunPreviewAsync()
    {
        var build = await BuildProjectAsync(showSuccessStatus: false, reportProblems: true);
        // The pattern covers both a failed build (null result) and a result without a package
        // path.
        if (build?.PackagePath is not { } package) return;

        // Starting is shown while StartAsync runs and is then replaced by whatever state the
        // controller reports, success or not.
        RuntimePreviewState = RuntimePreviewState.Starting;
        RuntimeStatus = Text("RuntimePreviewStarting", "Starting the local Runtime…");
        var started = await _runtimeController.StartAsync(package);
        RuntimePreviewState = started.State;
        IsRuntimeRunning = started.Success;
        if (!started.Success)
        {
            RuntimeStatus = started.Message;
            OutputText = started.Message;
            Notify(StudioNotificationLevel.Error, started.Message);
            BottomPanelRequested?.Invoke(this, new BottomPanelRequestedEventArgs(BottomPanelTarget.Output));
            return;
        }

        // When the controller reports no URL, the controller's default address is used for display
        // and for GoOnlineAsync.
        RuntimeUrl = started.Url ?? StudioRuntimeController.DefaultUrl;
        // A missing process id is shown as 0.
        RuntimeStatus = Text("RuntimePreviewRunning", "The local Runtime runs at {0} (process {1}).", RuntimeUrl, started.ProcessId ?? 0);
        OutputText = RuntimeStatus;
        Notify(StudioNotificationLevel.Success, RuntimeStatus);
    }

    private async Task StopPreviewAsync()
    {
        // Only a session attached to the preview is closed; a connection to a remote target stays
        // up while the preview stops.
        if (OnlineConnectionScope == StudioOnlineConnectionScope.LocalPreview) await DisconnectOnlineCoreAsync(showStatus: false);
        await _runtimeController.StopAsync();
        IsRuntimeRunning = false;
        RuntimePreviewState = RuntimePreviewState.Stopped;
        RuntimeStatus = L("RuntimePreviewStopped");
        OutputText = RuntimeStatus;
    }

    /// <summary>Builds again and restarts the preview on the new package; an online connection is resumed.</summary>
    private async Task RestartRuntimeAsync()
    {
        // Captured before StopPreviewAsync, because stopping disconnects and resets the scope to
        // None.
        var wasOnline = OnlineConnectionScope == StudioOnlineConnectionScope.LocalPreview;
        await StopPreviewAsync();
        await RunPreviewAsync();
        // Reconnects only when the rebuild and restart left the runtime running; a failed build
        // leaves the studio offline.
        if (wasOnline && IsRuntimeRunning) await GoOnlineAsync();
    }

    /// <summary>Brings the project's current configuration into the running preview (a rebuild and restart).</summary>
    private async Task ApplyRuntimeConfigurationAsync()
    {
        // Unlike GoOnlineAsync, this never starts a stopped runtime; it only reports that Run is
        // needed.
        if (!IsRuntimeRunning)
        {
            OutputText = Text("RuntimeNotRunning", "The local Runtime is not running; use Run.");
            return;
        }

        await RestartRuntimeAsync();
    }

    private async Task OpenRuntimeBrowserAsync()
    {
        if (!IsRuntimeRunning)
        {
            OutputText = Text("RuntimeNotRunning", "The local Runtime is not running; use Run.");
            return;
        }

        // Prefers a console link from the controller and falls back to the bare runtime URL when
        // none is returned.
        var url = await _runtimeController.CreateConsoleLinkAsync() ?? RuntimeUrl;
        RuntimeBrowserRequested?.Invoke(this, new RuntimeBrowserRequestedEventArgs(url));
    }

    /// <summary>
    /// The exit event arrives off the UI thread; the diagnostics are read inside the marshalled
    /// action, together with the state changes.
    /// </summary>
    private void OnRuntimeExited(object? sender, EventArgs eventArgs) => OnUi(() =>
    {
        var diagnostics = _runtimeController.GetDiagnostics();
        IsRuntimeRunning = false;
        RuntimePreviewState = RuntimePreviewState.Error;
        RuntimeStatus = Text("RuntimePreviewExited", "The local Runtime ended unexpectedly.");
        // The output shows the status line first, then at most the last 20 log lines of the ended
        // process.
        OutputText = string.Join(Environment.NewLine, diagnostics.RecentLogLines.TakeLast(20).Prepend(RuntimeStatus));
        Notify(StudioNotificationLevel.Error, RuntimeStatus);
        // The disconnect task is discarded, so the handler returns without waiting for the session
        // to close.
        if (OnlineConnectionScope == StudioOnlineConnectionScope.LocalPreview) _ = DisconnectOnlineCoreAsync(showStatus: false);
    });

    // ---- online ----

    /// <summary>Connects to the local preview (started first when it does not run) and shows its live values.</summary>
    private async Task GoOnlineAsync()
    {
        // Starts the preview, including a build, when needed; the second check stops here when the
        // build or the start failed.
        if (!IsRuntimeRunning) await RunPreviewAsync();
        if (!IsRuntimeRunning) return;

        await _onlineSession.ConnectAsync(new Uri(RuntimeUrl), _runtimeController.ControlToken);
        // The scope is set only after ConnectAsync returns, so a throwing connect leaves it
        // unchanged. IsOnlineConnected is not set here; it follows OnOnlineStatusChanged.
        OnlineConnectionScope = StudioOnlineConnectionScope.LocalPreview;
        OnlineConnectionStatus = Text("OnlineConnected", "Online: {0}", RuntimeUrl);
    }

    /// <summary>Connects to a remote target's runtime with a one-time console link from its Runtime Agent.</summary>
    private async Task ConnectRuntimeTargetOnlineAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        // The console link is requested per connection; its redeem path, not a bearer token,
        // authenticates the session.
        var link = await _runtimeManagementClient.CreateConsoleLinkAsync(target, cancellationToken);
        var address = _runtimeManagementClient.HmiBaseAddress(target);
        // The pinned certificate fingerprint is passed only for https addresses; plain http gets
        // null.
        await _onlineSession.ConnectAsync(
            address,
            bearerToken: null,
            link.RedeemPath,
            address.Scheme == Uri.UriSchemeHttps ? target.ManagementCertificateFingerprint : null,
            cancellationToken);
        OnlineConnectionScope = StudioOnlineConnectionScope.RuntimeTarget;
        OnlineConnectionStatus = Text("OnlineConnected", "Online: {0}", $"{target.Name} ({address})");
    }

    private Task DisconnectOnlineAsync() => DisconnectOnlineCoreAsync(showStatus: true);

    private async Task DisconnectOnlineCoreAsync(bool showStatus)
    {
        // Scope, flag and status are reset whatever the previous scope was, local preview or
        // remote target.
        await _onlineSession.DisconnectAsync();
        OnlineConnectionScope = StudioOnlineConnectionScope.None;
        IsOnlineConnected = false;
        OnlineConnectionStatus = L("OnlineOffline");
        if (showStatus) OutputText = OnlineConnectionStatus;
    }

    private void OnOnlineTagStateChanged(RuntimeTagState state) => OnUi(() =>
    {
        // HashSet Add and Remove return true only when the set actually changes, so ForcedTagCount
        // is republished only then; repeated forced updates for the same tag leave it alone.
        var forcedChanged = state.IsForced ? _forcedOnlineTagIds.Add(state.TagId) : _forcedOnlineTagIds.Remove(state.TagId);
        if (forcedChanged) ForcedTagCount = _forcedOnlineTagIds.Count;
        // A tag without a displayed item still counts toward the forced total; only its display is
        // skipped.
        if (_onlineTagItems.TryGetValue(state.TagId, out var item))
        {
            // Non-Good quality appends the localized name looked up under "OnlineQuality" plus the
            // quality; a forced tag adds " [F]". Example: value 12.5, Bad, forced gives "12.5
            // (<Bad text>) [F]".
            item.OnlineValue = (state.Quality == TagQuality.Good ? state.DisplayValue : $"{state.DisplayValue} ({L("OnlineQuality" + state.Quality)})")
                + (state.IsForced ? " [F]" : string.Empty);
        }
    });

    private void OnOnlineVariableStateChanged(RuntimeHmiVariableValue value) => OnUi(() =>
    {
        if (_onlineVariableItems.TryGetValue(value.Id, out var item)) item.OnlineValue = value.DisplayValue;
        // Change notification for the whole collection is raised even when the id has no item.
        OnPropertyChanged(nameof(OnlineVariableStates));
    });

    private void OnOnlineSystemVariableStateChanged(RuntimeValue value) => OnUi(() =>
    {
        if (_onlineSystemVariableItems.TryGetValue(value.Id, out var item)) item.OnlineValue = value.DisplayValue;
    });

    private void OnOnlineStatusChanged(bool connected) => OnUi(() =>
    {
        IsOnlineConnected = connected;
        // On reconnect nothing is cleared. On loss, every displayed value and the forced set are
        // emptied because they no longer describe a live runtime.
        if (connected) return;
        foreach (var item in _onlineTagItems.Values.Concat(_onlineVariableItems.Values).Concat(_onlineSystemVariableItems.Values))
        {
            item.OnlineValue = string.Empty;
        }

        _forcedOnlineTagIds.Clear();
        ForcedTagCount = 0;
    });

    private void OnOnlineConnectionMessageChanged(string message) => OnUi(() => OnlineConnectionStatus = message);

    // ---- remote targets: fingerprints pinned in the project ----

    private async Task SaveRuntimeTargetSshFingerprintAsync(RuntimeTargetDefinition target, string fingerprint, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the target is changed, so a cancelled request leaves it
        // untouched; once the fingerprint is written, the save runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        target.SshHostKeyFingerprint = fingerprint;
        // The change is registered before SaveProjectCoreAsync runs; the save's result is not
        // checked.
        MarkProjectStructureChanged();
        await SaveProjectCoreAsync(showSuccessStatus: false);
    }

    /// <summary>
    /// Same order as the SSH case: cancellation check, write, mark changed, then save.
    /// </summary>
    private async Task SaveRuntimeTargetManagementFingerprintAsync(RuntimeTargetDefinition target, string fingerprint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        target.ManagementCertificateFingerprint = fingerprint;
        MarkProjectStructureChanged();
        await SaveProjectCoreAsync(showSuccessStatus: false);
    }

    // ---- local release deployment ----

    private async Task BuildReleaseAsync()
    {
        var build = await BuildProjectAsync(showSuccessStatus: false, reportProblems: true);
        if (build?.PackagePath is not { } package) return;
        // LastReleaseDirectory moves only on a successful release with a directory, so a failed
        // release keeps the previous one available for install.
        var result = await _deploymentService.BuildReleaseAsync(package, ProjectId);
        if (result.Success && result.ReleaseDirectory is { } directory) LastReleaseDirectory = directory;
        await ReportDeploymentAsync(result);
    }

    private async Task InstallReleaseAsync()
    {
        // The port must parse and lie in 1..65535 before any dialog opens; "abc" or "0" only sets
        // the status.
        if (!int.TryParse(DeploymentPort, out var port) || port is < 1 or > 65535)
        {
            DeploymentStatus = Text("DeploymentBadPort", "'{0}' is not a port number.", DeploymentPort);
            return;
        }

        // The confirmation shows the release directory and the host:port target.
        if (!_dialogs.ConfirmDeploymentOperation(Text("DeploymentInstallTitle", "Install the release"),
                $"{LastReleaseDirectory}\n{DeploymentHost}:{port}")) return;
        await ReportDeploymentAsync(await _deploymentService.InstallOrUpdateAsync(LastReleaseDirectory, DeploymentHost, port));
    }

    /// <summary>
    /// Backup runs without confirmation, unlike install, rollback and restore.
    /// </summary>
    private async Task BackupRuntimeAsync() => await ReportDeploymentAsync(await _deploymentService.BackupAsync());

    private async Task RollbackRuntimeAsync()
    {
        // When no backup is listed, the question text is the rollback-unavailable reason.
        if (!_dialogs.ConfirmDeploymentOperation(Text("DeploymentRollbackTitle", "Roll back"), RuntimeRollbackQuestion())) return;
        await ReportDeploymentAsync(await _deploymentService.RollbackAsync());
    }

    private async Task RestoreRuntimeAsync()
    {
        // Without an explicit choice, the first entry, the newest, is restored.
        var backup = SelectedBackup ?? AvailableBackups.FirstOrDefault();
        // No selection and an empty list show the restore-unavailable reason from the last refresh
        // instead of calling the service.
        if (backup is null)
        {
            DeploymentStatus = DeploymentRestoreReason;
            return;
        }

        if (!_dialogs.ConfirmDeploymentOperation(Text("DeploymentRestoreTitle", "Restore a backup"), backup)) return;
        await ReportDeploymentAsync(await _deploymentService.RestoreAsync(backup));
    }

    /// <summary>Checks the release, the service, the port and the backups, and what can be done now.</summary>
    private async Task RefreshDeploymentStatusAsync()
    {
        // An unparsable port is inspected as 0.
        var port = int.TryParse(DeploymentPort, out var value) ? value : 0;
        var status = await _deploymentService.InspectAsync(LastReleaseDirectory, port);
        // A valid release shows its id, or its directory when it has none; an invalid one shows
        // its problems joined by spaces.
        DeploymentReleaseCheck = status.Release.IsValid
            ? status.Release.ReleaseId ?? status.Release.Directory
            : string.Join(" ", status.Release.Problems);
        DeploymentServiceCheck = $"{status.Service.ServiceName}: {status.Service.State}";
        DeploymentPortCheck = status.PortListeners.Count == 0
            ? Text("DeploymentPortFree", "Port {0} is free.", port)
            : string.Join(", ", status.PortListeners.Select(listener => $"{listener.Address}:{listener.Port}"));
        var capabilities = status.Capabilities;
        CanInstallRelease = capabilities.CanInstallOrUpdate;
        CanBackupRuntime = capabilities.CanBackup;
        CanRollbackRuntime = capabilities.CanRollback;
        CanRestoreRuntime = capabilities.CanRestore;
        // Null reasons become empty strings.
        DeploymentInstallReason = capabilities.InstallOrUpdateUnavailableReason ?? string.Empty;
        DeploymentBackupReason = capabilities.BackupUnavailableReason ?? string.Empty;
        DeploymentRollbackReason = capabilities.RollbackUnavailableReason ?? string.Empty;
        DeploymentRestoreReason = capabilities.RestoreUnavailableReason ?? string.Empty;
        DeploymentActionCheck = status.HasDeploymentState
            ? Text("DeploymentInstalled", "A runtime is installed in {0}.", _deploymentService.RuntimeRoot)
            : Text("DeploymentNotInstalled", "No runtime is installed yet.");
        AvailableBackups = status.AvailableBackups;
        // A selection no longer present is cleared, so a later restore falls back to the newest
        // backup.
        if (SelectedBackup is not null && !AvailableBackups.Contains(SelectedBackup)) SelectedBackup = null;
    }

    private async Task ReportDeploymentAsync(DeploymentOperationResult result)
    {
        // A result without a log path keeps the previous log path.
        if (result.LogPath is { } log) LastDeploymentLogPath = log;
        // Non-empty native output is appended on its own line; the notification below carries only
        // the message.
        DeploymentStatus = result.NativeOutput is { Length: > 0 } native ? $"{result.Message}{Environment.NewLine}{native}" : result.Message;
        OutputText = DeploymentStatus;
        Notify(result.Success ? StudioNotificationLevel.Success : StudioNotificationLevel.Error, result.Message);
        if (!result.Success) BottomPanelRequested?.Invoke(this, new BottomPanelRequestedEventArgs(BottomPanelTarget.Deploy));
        // Runs after success and failure alike, so the capability flags reflect the state the
        // operation left behind.
        await RefreshDeploymentStatusAsync();
    }

    /// <summary>
    /// The newest backup is the first entry; without one, the unavailable reason stands in as the
    /// question.
    /// </summary>
    private string RuntimeRollbackQuestion() => AvailableBackups.FirstOrDefault() is { } newest
        ? Text("DeploymentRollbackQuestion", "Return the installed runtime to backup {0}?", newest)
        : DeploymentRollbackReason;

    // ---- helpers ----

    /// <summary>The string table's text under <paramref name="key"/> (or <paramref name="fallback"/>), filled with the arguments.</summary>
    private static string Text(string key, string fallback, params object?[] arguments) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizedOr(key, fallback), arguments);

    /// <summary>Runs <paramref name="action"/> on the UI thread (the runtime and online events arrive on worker threads).</summary>
    private static void OnUi(Action action)
    {
        // Without a WPF Application, for example outside the app, the action runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        // Already on the UI thread, the action runs synchronously; otherwise BeginInvoke queues it
        // and the caller does not wait.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
