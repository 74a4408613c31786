/*
 * Holds the main window's behaviour that lives outside its markup. This covers start-up (autosave
 * timer, start-up project, optional update check), reactions to the view-model's property changes
 * and requests, and the menu handlers that open editors, monitors, files and URLs. Fluid shell
 * tools are tracked in dictionaries such as _fluidTools and _fluidDockCards. The two flags
 * _changingFluidState and _closingFluidTools decide whether a closing tool window counts as the
 * user hiding it. The agent host, command service and session registry are created lazily, so the
 * AI surfaces and the agent bridge share one instance of each.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DrareTor.ProjectModel;
using DrareTor.Studio.Controls;
using DrareTor.Studio.Experimental;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services.Ai;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio;

// The shell's own state and handlers: start-up, the view-model's requests, the Fluid tools' bookkeeping,
// the agent bridge and the AI surfaces, and the menu's openers of the Studio's windows.
public partial class MainWindow
{
    /// <summary>
    /// Chooses between the Fluid shell and the classic one; start-up, project-state and menu
    /// handlers branch on it.
    /// </summary>
    private readonly bool _fluidShellPreview;
    private readonly string? _startupProjectPath;
    private readonly string _settingsFilePath;
    private readonly MainWindowDisplayMode _displayMode;
    /// <summary>
    /// Started when the window has loaded.
    /// </summary>
    private readonly DispatcherTimer _autosaveTimer;
    private StudioAgentBridgeHost? _agentHost;
    private StudioProjectCommandService? _agentCommands;
    private AgentSessionRegistry? _agentSessions;
    private AiSurfaceHost? _surfaces;
    private Grid? _fluidDockLayout;
    private Window? _fluidSearch;
    private Window? _fluidTags;
    private Window? _onlineMonitor;
    /// <summary>
    /// While either this flag or _changingFluidState is set, FluidToolClosed returns the view to
    /// its tab but leaves the panel's saved state alone instead of marking it hidden.
    /// </summary>
    private bool _closingFluidTools;
    private bool _changingFluidState;
    private bool _restoredFluidWorkspace;
    private ComponentHideRequest? _pendingComponentHide;
    private DocumentViewModel? _layersDocument;
    /// <summary>
    /// Press position and item of a possible project-tree drag. It is cleared when the drag starts
    /// and set to null by a press outside any item.
    /// </summary>
    private (Point Start, ProjectTreeItemViewModel Item)? _treeDrag;

    /// <summary>
    /// A hard cast that throws if DataContext is not a StudioViewModel. UpdateProjectBadge and
    /// AgentCommands use checked casts instead.
    /// </summary>
    private StudioViewModel ViewModel => (StudioViewModel)DataContext;

    /// <summary>The AI activity and change-set review windows (menu, Ctrl+Shift+A).</summary>
    public AiSurfaceHost Surfaces => _surfaces ??= AiSurfaceHost.ForStudio(this, ViewModel,
        _agentHost ??= new StudioAgentBridgeHost(() => ViewModel, new WpfStudioThread(), AgentCommands, AgentSessions),
        AgentCommands, AgentSessions);

    /// <summary>
    /// The factory reads DataContext each time the service calls it, so the service sees the
    /// current view-model, or null if there is none.
    /// </summary>
    private StudioProjectCommandService AgentCommands =>
        _agentCommands ??= new StudioProjectCommandService(() => DataContext as StudioViewModel, new WpfStudioThread());

    /// <summary>
    /// One registry, shared by the agent bridge host and the AI surfaces.
    /// </summary>
    private AgentSessionRegistry AgentSessions => _agentSessions ??= new AgentSessionRegistry();

    /// <summary>
    /// An async void event handler. Failures of the start-up project are caught here, so the
    /// automatic update check still runs after them.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        App.LogStartup("Main window loaded");
        if (!_fluidShellPreview)
        {
            // The classic shell shows its tools as tabs and its search inline; the Fluid toggles have nothing to open.
            FluidSidebar.Visibility = Visibility.Collapsed;
            FluidSearchButton.Visibility = Visibility.Collapsed;
        }
        _autosaveTimer.Start();
        UpdateProjectBadge();
        try
        {
            // Offers the autosaved project after a crash, else opens the project named on the command line.
            await ViewModel.InitializeAsync(_startupProjectPath);
        }
        catch (Exception exception)
        {
            StudioDiagnostics.Current.Error("Studio", "StartupProjectFailed", "The start-up project could not be opened.", exception);
            MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // An update that the user accepts ends with CheckForUpdatesAsync shutting the application
        // down.
        if (ViewModel.Settings.AutomaticallyCheckForUpdates) await CheckForUpdatesAsync();
    }

    // Checks the selected update channel off the UI thread; a confirmed update is downloaded, verified, handed off
    // to its installer script, and the Studio shuts down so the installer can replace it.
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Task.Run keeps the check off the UI thread. The await resumes on the dispatcher, so
            // the message box below is shown from the window's own thread.
            var check = await Task.Run(() => _updateService.CheckAsync());
            // With no update, or if the user declines, the Studio keeps running.
            if (!check.IsUpdateAvailable) return;
            if (MessageBox.Show(this, check.Message + Environment.NewLine + "Download and install it now?", Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var installer = await Task.Run(() => _updateService.DownloadAsync(check.Manifest));
            // The installer process is started before Shutdown, so it is already running when the
            // Studio exits.
            _updateService.PrepareLaunch(installer).Start();
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            // Any failure, from the check through the launch, is only logged as a warning; the
            // Studio stays open.
            StudioDiagnostics.Current.Warning("Update", "UpdateCheckFailed", "The update check or installation failed: " + exception.Message);
        }
    }

    private void InitializeFluidShell()
    {
        // The custom caption buttons are shown only in the Fluid shell.
        foreach (var button in new UIElement[] { FluidMinimizeButton, FluidMaximizeButton, FluidCloseButton })
            button.Visibility = Visibility.Visible;
        // The tools live in owned windows and dock cards; the classic tool column keeps only the sidebar buttons.
        ToolTabs.Visibility = Visibility.Collapsed;
        InitializeFluidWorkspace();
        // The layout is saved before the tools close, so the saved layout still reflects the tool
        // windows that were open.
        Closing += (_, _) =>
        {
            SaveFluidWorkspaceLayout();
            ViewModel.PersistSettings();
            CloseFluidTools();
        };
    }

    // The floating-workspace proof: Ctrl+Shift+F shows a proof canvas with two objects and their floating windows.
    // Started with the floating-proof flag (openOnLoad), the proof canvas and its windows open as soon as the window loads.
    private void InitializeFloatingWorkspaceProof(bool enabled, bool openOnLoad = false)
    {
        // When disabled, neither the key handler nor the load handler is attached.
        if (!enabled) return;
        // Captured by both handlers and by ShowProofAsync, so all of them share one current proof.
        FloatingWorkspaceProof? proof = null;
        PreviewKeyDown += async (_, args) =>
        {
            // Only exactly Ctrl+Shift+F triggers it; with Alt also held, Modifiers differs and the
            // key passes on.
            if (args.Key != Key.F || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
            args.Handled = true;
            await ShowProofAsync();
        };
        // openOnLoad adds a second trigger; both triggers go through ShowProofAsync.
        if (openOnLoad) Loaded += async (_, _) => await ShowProofAsync();

        async Task ShowProofAsync()
        {
            // A live proof only shows its windows again. An absent or disposed proof is rebuilt
            // with a fresh canvas.
            if (proof is { IsDisposed: false })
            {
                proof.ShowWindows();
                return;
            }
            // A 1100×620 screen with two 130×90 rectangles at the same y of 160. They sit at x 100
            // and 420, so 190 units separate the first one's right edge (230) from the second.
            var screen = new ScreenDefinition("floating-proof", "Floating proof", 1100, 620);
            screen.Nodes.Add(new RectangleNode("P-101") { Name = "P-101", X = 100, Y = 160, Width = 130, Height = 90 });
            screen.Nodes.Add(new RectangleNode("V-102") { Name = "V-102", X = 420, Y = 160, Width = 130, Height = 90 });
            var canvas = new RendererHost { Screen = screen };
            FloatingProofCanvasSlot.Content = canvas;
            FloatingProofCanvasSlot.Visibility = Visibility.Visible;
            // Replaces any earlier proof reference; the slot's content has just been swapped for
            // the new canvas.
            proof = new FloatingWorkspaceProof(this, canvas);
            await proof.OpenAsync();
        }
    }

    private void ViewModel_ProjectChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(StudioViewModel.IsProjectOpen):
                UpdateProjectBadge();
                // The classic shell only updates the badge. The Fluid shell also restores its
                // workspace when a project opens and suspends it when the project closes.
                if (!_fluidShellPreview) break;
                if (ViewModel.IsProjectOpen) RestoreFluidWorkspace();
                else SuspendFluidWorkspace();
                break;
            case nameof(StudioViewModel.ProjectName):
            case nameof(StudioViewModel.ProjectLocation):
            case nameof(StudioViewModel.HasUnsavedChanges):
                UpdateProjectBadge();
                break;
            case nameof(StudioViewModel.SelectedDocument):
                RefreshLayers();
                break;
            // A new project context token refreshes the object property windows that are open.
            case nameof(StudioViewModel.ProjectContextToken):
                RefreshObjectWindows();
                break;
        }
    }

    private void UpdateProjectBadge()
    {
        // A checked cast, because this can run before DataContext holds the view-model.
        if (DataContext is not StudioViewModel viewModel) return;
        var open = viewModel.IsProjectOpen;
        FluidWelcome.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceRoot.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // For a project named Plant with unsaved changes, the badge reads "Plant * — " followed by
        // its location. With no project open, the badge is empty.
        ProjectBadge.Text = open
            ? viewModel.ProjectName + (viewModel.HasUnsavedChanges ? " *" : string.Empty) + " — " + viewModel.ProjectLocation
            : string.Empty;
        ProjectBadge.ToolTip = open ? viewModel.ProjectFilePath : null;
    }

    private void SetBottomPanelCollapsed(bool collapsed)
    {
        // The height is remembered only while the panel is expanded and taller than 60. A
        // collapsed or squeezed panel therefore never overwrites the height used when it is
        // expanded again.
        if (!_bottomPanelCollapsed && BottomTabs.ActualHeight > 60) _expandedBottomPanelHeight = BottomTabs.ActualHeight;
        _bottomPanelCollapsed = collapsed;
        // The height is reapplied even when collapsing, so the next expand opens at the remembered
        // height.
        BottomTabs.Height = _expandedBottomPanelHeight;
        BottomTabs.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        FluidDiagnosticsButton.IsChecked = !collapsed;
    }

    private void OnBottomPanelRequested(object? sender, BottomPanelRequestedEventArgs args)
    {
        SetBottomPanelCollapsed(false);
        // Any target other than Output or Deploy falls back to the Problems tab.
        BottomTabs.SelectedItem = args.Target switch
        {
            BottomPanelTarget.Output => OutputTab,
            BottomPanelTarget.Deploy => DeployTab,
            _ => ProblemsTab,
        };
    }

    private void OnRuntimeBrowserRequested(object? sender, RuntimeBrowserRequestedEventArgs args) => OpenUrl(args.Url);

    private void OnRuntimeDiagnosticsRequested(object? sender, EventArgs args)
    {
        // The local runtime's diagnostics are in the output and problems of the bottom panel.
        OnBottomPanelRequested(sender, new BottomPanelRequestedEventArgs(BottomPanelTarget.Output));
    }

    private void OnVisualPreviewRequested(object? sender, DocumentViewModel document)
    {
        // The visual preview of a screen is the local runtime showing it.
        ViewModel.SelectedDocument = document;
        // Running the screen is preferred. If the run command is disabled, the runtime browser
        // opens instead. If neither can execute, only the document selection changes.
        if (ViewModel.RunCommand.CanExecute(null)) ViewModel.RunCommand.Execute(null);
        else if (ViewModel.OpenRuntimeBrowserCommand.CanExecute(null)) ViewModel.OpenRuntimeBrowserCommand.Execute(null);
    }

    private async void RuntimeDeployment_CredentialsRequested(object? sender, RuntimeTargetDefinition target)
    {
        var dialog = new RuntimeCredentialsDialog(target) { Owner = this };
        // A cancelled dialog saves nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A target without a credential reference gets a new one before the secret is saved
            // under it. The new reference stays on the target even if the save then fails.
            if (string.IsNullOrWhiteSpace(target.CredentialReference))
                target.CredentialReference = ViewModel.RuntimeSecretStore.CreateReference();
            await ViewModel.RuntimeSecretStore.SaveAsync(target.CredentialReference, dialog.Secret);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, target.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RuntimeDeployment_DiagnosticsRequested(object? sender, RuntimeTargetDefinition target)
    {
        // Opens the control center first, then switches the bottom panel to the Deploy tab.
        OpenControlCenter_Click(this, new RoutedEventArgs());
        OnBottomPanelRequested(sender, new BottomPanelRequestedEventArgs(BottomPanelTarget.Deploy));
    }

    private void RuntimeDeployment_OpenHmiRequested(object? sender, string url) => OpenUrl(url);

    private async void RuntimeDeployment_EngineArchiveRequested(object? sender, RuntimeTargetDefinition target)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Engine bundle (*.zip)|*.zip|All files (*.*)|*.*", Title = target.Name };
        // Cancelling the file picker installs nothing.
        if (dialog.ShowDialog(this) != true) return;
        await ViewModel.RuntimeDeployment.InstallEngineAsync(dialog.FileName);
    }

    private void LogUserInterfaceAction(object sender, RoutedEventArgs args)
    {
        // The original source can be an inner element of the button rather than the button itself,
        // so the name and label may come from that inner element.
        var source = args.OriginalSource as FrameworkElement;
        // The label is a menu item's header, or the content of a content control when that content
        // is a string; otherwise it is null.
        var label = source switch
        {
            MenuItem item => item.Header?.ToString(),
            ContentControl control => control.Content as string,
            _ => null,
        };
        StudioDiagnostics.Current.Information("UserInterface", "Action", "A button or menu item was used.", null,
            new Dictionary<string, object?> { ["name"] = source?.Name, ["type"] = source?.GetType().Name, ["label"] = label });
    }

    // The agent bridge serves the connector (010) on loopback and publishes its discovery record.
    private void StartAgentBridgeOnStartup()
    {
        try
        {
            // Reuses a host already created through Surfaces, so the bridge and the AI surfaces
            // drive the same host.
            _agentHost ??= new StudioAgentBridgeHost(() => ViewModel, new WpfStudioThread(), AgentCommands, AgentSessions);
            // A refused start is kept in the host's LastError and logged as a warning. An
            // exception is logged as an error. Neither one stops the window from opening.
            if (!_agentHost.Start(out var error))
            {
                _agentHost.LastError = error;
                StudioDiagnostics.Current.Warning("Agent", "BridgeNotStarted", error);
            }
        }
        catch (Exception exception)
        {
            StudioDiagnostics.Current.Error("Agent", "BridgeStartFailed", "The local agent bridge could not start.", exception);
        }
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs args)
    {
        // The settings live in one JSON file; it opens in the system's editor and is read again at the next start.
        ViewModel.PersistSettings();
        // Settings are written first so the file normally exists to open. If it is still missing,
        // the folder is opened instead.
        OpenUrl(File.Exists(_settingsFilePath) ? _settingsFilePath : Path.GetDirectoryName(_settingsFilePath)!);
    }

    private void OpenControlCenter_Click(object sender, RoutedEventArgs args)
    {
        var studio = ViewModel;
        // The add-target callback appends the target to the project, marks the structure changed
        // and passes the whole list to deployment, then returns null. The project-id provider
        // returns null while no project is open.
        ControlCenterWindow.Open(
            this,
            new ControlCenterActions(studio.RuntimeDeployment),
            studio.RuntimeManagementClient,
            studio.RuntimeSecretStore,
            () => studio.Project.RuntimeTargets.ToArray(),
            target =>
            {
                studio.Project.RuntimeTargets.Add(target);
                studio.MarkProjectStructureChanged();
                studio.RuntimeDeployment.SetTargets(studio.Project.RuntimeTargets);
                return null;
            },
            () => studio.IsProjectOpen ? studio.ProjectId : null);
    }

    private void OpenOnlineMonitor_Click(object sender, RoutedEventArgs args)
    {
        var studio = ViewModel;
        // Opening the monitor also goes online when that command can run. An already open monitor
        // is only activated.
        if (!studio.IsOnlineConnected && studio.GoOnlineCommand.CanExecute(null)) studio.GoOnlineCommand.Execute(null);
        if (_onlineMonitor is not null) { _onlineMonitor.Activate(); return; }
        var list = new ListView();
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "Tag", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(RuntimeTagStateRow.TagId)), Width = 220 });
        grid.Columns.Add(new GridViewColumn { Header = "Value", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(RuntimeTagStateRow.Value)), Width = 180 });
        grid.Columns.Add(new GridViewColumn { Header = "Quality", DisplayMemberBinding = new System.Windows.Data.Binding(nameof(RuntimeTagStateRow.Quality)), Width = 100 });
        list.View = grid;
        // Refreshes once a second while the window is open. The Closed handler stops the timer and
        // clears the field, so the next click builds a new monitor.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each refresh takes a fresh snapshot sorted by tag id in ordinal order, so "B" sorts
        // before "a".
        void Refresh() => list.ItemsSource = studio.OnlineTagStates.Values
            .OrderBy(state => state.TagId, StringComparer.Ordinal)
            .Select(state => new RuntimeTagStateRow(state.TagId, state.DisplayValue, state.Quality.ToString()))
            .ToArray();
        timer.Tick += (_, _) => Refresh();
        Refresh();
        // The title comes from the clicked menu item's header, or "Online" if there is none.
        _onlineMonitor = new Window { Owner = this, Title = (sender as MenuItem)?.Header?.ToString() ?? "Online", Width = 560, Height = 480, Content = list };
        _onlineMonitor.Closed += (_, _) => { timer.Stop(); _onlineMonitor = null; };
        timer.Start();
        _onlineMonitor.Show();
    }

    /// <summary>A row of the online monitor.</summary>
    public sealed record RuntimeTagStateRow(string TagId, string Value, string Quality);

    private void ProjectPanelMenuItem_Click(object sender, RoutedEventArgs args)
    {
        if (_fluidShellPreview)
        {
            // In the Fluid shell, the menu check shows whether Project ended up open as a window
            // or as a dock card after the toggle.
            ToggleFluidTool("Project");
            ProjectPanelMenuItem.IsChecked = _fluidTools.ContainsKey("Project") || _fluidDockCards.ContainsKey("Project");
            return;
        }
        // IsChecked has already flipped when Click fires, so unchecked means the column is
        // collapsing. The width is saved only then, and only if it was measured.
        if (!ProjectPanelMenuItem.IsChecked && ToolTabs.ActualWidth > 0) _expandedProjectPanelWidth = ToolTabs.ActualWidth;
        ToolTabs.Width = _expandedProjectPanelWidth;
        ToolColumn.Visibility = ProjectPanelMenuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProjectTree_MouseDoubleClick(object sender, MouseButtonEventArgs args)
    {
        // With no selected item, the double-click is left unhandled.
        if (ViewModel.SelectedTreeItem is not { } item) return;
        args.Handled = true;
        if (item.Role == ProjectTreeItemRole.Screen)
        {
            // Screens switch to their open document. If no open document shows that screen,
            // FirstOrDefault sets the selection to null.
            ViewModel.SelectedDocument = ViewModel.Documents.FirstOrDefault(document => document.ScreenId == item.ReferenceId);
            return;
        }
        // Any other item role opens its editor dialog.
        StudioEditorDialogs.EditTreeItem(this, ViewModel, item);
    }

    // A tree item dragged onto a folder item moves into it (StudioViewModel.MoveTreeItem: one undo step).
    private void ProjectTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args) =>
        _treeDrag = args.OriginalSource is FrameworkElement { DataContext: ProjectTreeItemViewModel item } ? (args.GetPosition(ProjectTree), item) : null;

    private void ProjectTree_PreviewMouseMove(object sender, MouseEventArgs args)
    {
        if (args.LeftButton != MouseButtonState.Pressed || _treeDrag is not { } drag) return;
        var delta = args.GetPosition(ProjectTree) - drag.Start;
        // The drag starts once the pointer passes the system drag distance on either axis. With a
        // 4-pixel minimum, a move of (3,3) is ignored while (5,0) starts the drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared before DoDragDrop, which runs the whole drag, so the same press cannot start a
        // second drag.
        _treeDrag = null;
        DragDrop.DoDragDrop(ProjectTree, drag.Item, DragDropEffects.Move);
    }

    private void ProjectTree_Drop(object sender, DragEventArgs args)
    {
        // Both the dragged item and the drop target must be tree items; whether and how the item
        // moves is up to the view-model.
        if (args.Data.GetData(typeof(ProjectTreeItemViewModel)) is ProjectTreeItemViewModel item
            && args.OriginalSource is FrameworkElement { DataContext: ProjectTreeItemViewModel target })
            ViewModel.MoveTreeItem(item, target);
    }

    private void EditTreeItem_Click(object sender, RoutedEventArgs args)
    {
        if (ViewModel.SelectedTreeItem is { } item) StudioEditorDialogs.EditTreeItem(this, ViewModel, item);
    }

    private void QuickEditHmiVariables_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.QuickEditHmiVariables(this, ViewModel);

    private void EditWorkspaceBounds_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.EditWorkspaceBounds(this, ViewModel);

    private void EditWorkspaceGuides_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.EditWorkspaceGuides(this, ViewModel);

    /// <summary>
    /// With a device selected, that device's id is passed for the new tag; otherwise null is
    /// passed.
    /// </summary>
    private void AddOpcUaTag_Click(object sender, RoutedEventArgs args) =>
        StudioEditorDialogs.EditOpcUaTag(this, ViewModel, null, ViewModel.SelectedTreeItem is { Role: ProjectTreeItemRole.Device } device ? device.ReferenceId : null);

    private void ImportDeviceWorkbook_Click(object sender, RoutedEventArgs args) =>
        StudioEditorDialogs.ImportDeviceWorkbook(this, ViewModel, ViewModel.SelectedTreeItem is { Role: ProjectTreeItemRole.Device } device ? device.ReferenceId : null);

    private void ImportProjectStyle_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.ImportProjectStyle(this, ViewModel);

    private void ImportTagsCsv_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.ImportTagsCsv(this, ViewModel);

    private void ExportTagsCsv_Click(object sender, RoutedEventArgs args) => StudioEditorDialogs.ExportTagsCsv(this, ViewModel);

    // Reads the selected Modbus tag once from its device and writes the value (or the refusal) to the Output panel.
    private async void ReadSelectedTagOnce_Click(object sender, RoutedEventArgs args)
    {
        var studio = ViewModel;
        // A tag item whose id matches no project tag is treated like no tag being selected.
        if (studio.SelectedTreeItem is not { Role: ProjectTreeItemRole.Tag } item
            || studio.ProjectTags.FirstOrDefault(tag => tag.Id == item.ReferenceId) is not { } tag)
        {
            MessageBox.Show(this, "Select a tag in the project tree.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The read gets 10 seconds; any exception it throws is written to Output as a failed
            // read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var result = await StudioEditorDialogs.ReadTagOnceAsync(studio, tag, timeout.Token);
            // On success, the raw hex is preferred over the raw value, and the timestamp is shown
            // as hours, minutes and seconds in UTC.
            studio.OutputText = result.Success
                ? $"{tag.Id} = {result.EngineeringDisplayValue} ({result.Quality}, raw {result.RawHex ?? result.RawValue}) at {result.TimestampUtc:HH:mm:ss} UTC"
                : $"{tag.Id}: read failed ({result.Quality}): {result.Error}";
        }
        catch (Exception exception)
        {
            studio.OutputText = $"{tag.Id}: read failed: {exception.Message}";
        }
        // The Output tab is shown for success and failure alike.
        OnBottomPanelRequested(this, new BottomPanelRequestedEventArgs(BottomPanelTarget.Output));
    }

    // Tests the selected connection; StudioEditorDialogs shows the outcome, which is also kept in the Output panel.
    private async void TestSelectedConnection_Click(object sender, RoutedEventArgs args)
    {
        var studio = ViewModel;
        if (studio.SelectedTreeItem is not { Role: ProjectTreeItemRole.Connection } item)
        {
            MessageBox.Show(this, "Select a connection in the project tree.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The dialog helper shows the outcome itself; this line only keeps a copy in Output.
            // Exceptions go to both Output and a warning box.
            var result = await StudioEditorDialogs.TestConnectionAsync(this, studio, item.ReferenceId);
            studio.OutputText = $"{item.ReferenceId}: {result.Message} ({result.Elapsed.TotalMilliseconds:0} ms)";
        }
        catch (Exception exception)
        {
            studio.OutputText = $"{item.ReferenceId}: connection test failed: {exception.Message}";
            MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // The Layers tool lists the nodes of the selected document, topmost first; picking one selects it.
    private void RefreshLayers()
    {
        // Unsubscribes from the previous document first, so only the selected document can trigger
        // refreshes.
        if (_layersDocument is not null) _layersDocument.PropertyChanged -= LayersDocumentChanged;
        _layersDocument = ViewModel.SelectedDocument;
        if (_layersDocument is not null) _layersDocument.PropertyChanged += LayersDocumentChanged;
        // Nodes are ordered by descending ZIndex. A node without a name shows its id, followed by
        // its kind in parentheses. With no selected document, the list is emptied.
        LayersList.ItemsSource = _layersDocument?.Screen.Nodes
            .OrderByDescending(node => node.ZIndex)
            .Select(node => new LayerItem(node.Id, (string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name) + " (" + node.Kind + ")"))
            .ToArray();
        // Setting SelectedItem raises SelectionChanged; the id check there keeps it from writing
        // the same selection back.
        LayersList.SelectedItem = (LayersList.ItemsSource as LayerItem[])?.FirstOrDefault(item => item.Id == _layersDocument?.SelectedNodeId);
    }

    private void LayersDocumentChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Redraws and selection changes both rebuild the list, since either one can change the
        // order or the highlighted row.
        if (args.PropertyName is nameof(DocumentViewModel.RenderVersion) or nameof(DocumentViewModel.SelectedNodeId)) RefreshLayers();
    }

    private void LayersList_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Writes only when the id differs, so the reselection done in RefreshLayers does not
        // trigger another refresh.
        if (LayersList.SelectedItem is LayerItem item && _layersDocument is not null && _layersDocument.SelectedNodeId != item.Id)
            _layersDocument.SelectedNodeId = item.Id;
    }

    /// <summary>A row of the Layers tool.</summary>
    public sealed record LayerItem(string Id, string Title);

    /// <summary>
    /// Maps a tool key to its tab and sidebar button; any key other than the three listed throws.
    /// </summary>
    private (TabItem Tab, ToggleButton Button) FluidTool(string key) => key switch
    {
        "Project" => (ProjectToolTab, ProjectToolButton),
        "Components" => (ComponentsToolTab, ComponentsToolButton),
        "Layers" => (LayersToolTab, LayersToolButton),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, null),
    };

    // A tool window closed: its view goes back to its tab. Closed by the user, the tool is hidden until reopened;
    // closed while docking, suspending or shutting down, its state stays for the next restore.
    private void FluidToolClosed(string key, TabItem tab, ToggleButton button)
    {
        // Only a window that is still registered is handled, so a second close notification does
        // nothing.
        if (!_fluidTools.Remove(key, out var window)) return;
        ReleaseFluidCommands(window);
        var view = window.Content;
        // The view is detached from the window before it moves to the tab, because a WPF element
        // can have only one logical parent.
        window.Content = null;
        tab.Content = view;
        // The sidebar button stays checked if the tool still lives as a dock card.
        button.IsChecked = _fluidDockCards.ContainsKey(key);
        if (key == "Project") ProjectPanelMenuItem.IsChecked = button.IsChecked == true;
        if (_changingFluidState || _closingFluidTools) return;
        var layout = FluidPanel(key);
        // On a user close, the current state becomes RestoreState and the panel is marked Hidden.
        // For example, a PinnedFloating panel keeps PinnedFloating to come back to.
        layout.RestoreState = layout.State;
        layout.State = WorkspacePanelState.Hidden;
        PersistFluidWorkspace();
    }

    private void FluidToolPinChanged(string key, IslandWindow window)
    {
        var layout = FluidPanel(key);
        // Both State and RestoreState take the new floating mode, so a later restore reopens the
        // tool as pinned or autohide.
        layout.RestoreState = layout.State = window.IsToolPinned ? WorkspacePanelState.PinnedFloating : WorkspacePanelState.AutohideFloating;
        PersistFluidWorkspace();
    }

    private void FluidToolDockRequested(string key, WorkspaceDockSide side) => DockFluidTool(key, side);

    private void FluidSearchClosed(Window window, Panel parent, int position)
    {
        // A close from a window that is no longer the current search window is ignored.
        if (!ReferenceEquals(_fluidSearch, window)) return;
        _fluidSearch = null;
        ReleaseFluidCommands(window);
        window.Content = null;
        // The search surface returns to its old index, capped at the current child count. For
        // example, index 5 in a panel that now has 3 children inserts at 3.
        if (GlobalSearchSurface.Parent is null) parent.Children.Insert(Math.Min(position, parent.Children.Count), GlobalSearchSurface);
        FluidSearchButton.IsChecked = false;
    }

    // The link button of an object window's source field: the project's tags, to drag onto the field.
    private void LinkObjectProperty(DocumentViewModel document, string nodeId, string link)
    {
        // Only one tag picker exists at a time; asking again just retitles and activates it.
        if (_fluidTags is not null)
        {
            _fluidTags.Title = nodeId + " · " + link;
            _fluidTags.Activate();
            return;
        }
        var studio = ViewModel;
        var list = new ListBox { DisplayMemberPath = nameof(TagDefinition.Id), ItemsSource = studio.ProjectTags };
        Point? start = null;
        // Records where the press began, for measuring the drag distance.
        list.PreviewMouseLeftButtonDown += (_, args) => start = args.GetPosition(list);
        list.PreviewMouseMove += (_, args) =>
        {
            if (args.LeftButton != MouseButtonState.Pressed || start is not { } origin) return;
            var delta = args.GetPosition(list) - origin;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // A drag starts only from a tag row; pressing empty list space never starts one.
            if (ItemsControl.ContainerFromElement(list, args.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: TagDefinition tag }) return;
            // Cleared before the drag, so one press starts at most one drag.
            start = null;
            try
            {
                DragDrop.DoDragDrop(list, ProjectTagDragPayload.CreateData(studio, tag), DragDropEffects.Link | DragDropEffects.Copy);
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from building or running the drag is shown in a
                // message box and the drag ends.
                MessageBox.Show(this, exception.Message);
            }
        };
        var window = new IslandWindow
        {
            Owner = this,
            Title = nodeId + " · " + link,
            ShowInTaskbar = false,
            Width = 320,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = list,
        };
        // Merges the main window's resources so the picker window uses the same styles.
        window.Resources.MergedDictionaries.Add(Resources);
        // The field is cleared when the window closes, so the next request builds a new picker.
        window.Closed += (_, _) => _fluidTags = null;
        _fluidTags = window;
        window.Show();
    }

    private void ObjectWindowClosed((string Kind, DocumentViewModel Document, string NodeId) key, ObjectPropertiesWindow window)
    {
        // Removes the entry only if it still points at this window, so a newer window for the same
        // key stays registered.
        if (_objectWindows.TryGetValue(key, out var current) && ReferenceEquals(current, window)) _objectWindows.Remove(key);
    }

    private void OpenUrl(string target)
    {
        try
        {
            // UseShellExecute lets the shell open the URL, file or folder with its default
            // handler.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are reported in a warning box; any other exception
            // propagates.
            MessageBox.Show(this, exception.Message, target, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
