/*
 * Builds the Studio main window by loading settings, applying language, theme and density,
 * creating the StudioViewModel and wiring its events; in the Fluid Shell preview it also manages
 * tool panels that can float as windows or dock as cards on the left, right or bottom. A tool's
 * content moves between its tab, a floating window and a dock card, and ReleaseFluidDock hands it
 * back to the tab before another host takes it. RebuildFluidDocks and UpdateFluidDockSizes then
 * lay out all cards from _fluidDockCards and the saved sizes, and placement changes are written
 * into the view model's settings and persisted. Inserting a node into an open document can also
 * queue a deferred close of the floating Components tool, which waits for the palette's native
 * drag to end and is dropped when a newer insert or shutdown supersedes it.
 */
using System.Collections.Specialized;
using System.IO;


using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DrareTor.Studio.Controls;
using DrareTor.Studio.Experimental;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.ProjectSystem;
using DrareTor.MetaML;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;
using DrareTor.Studio.Services.Ai;

namespace DrareTor.Studio;

public partial class MainWindow : Window
{
    // Floating Fluid tool windows, keyed by tool name. Docking and undocking both go
    // through DockFluidTool / UndockFluidTool so each tool lives in one place at a time.
    private readonly Dictionary<string, Window> _fluidTools = [];
    /// <summary>
    /// Property windows keyed by kind, document and node id, so the same object in the same
    /// document maps to one window per kind.
    /// </summary>
    private readonly Dictionary<(string Kind, DocumentViewModel Document, string NodeId), ObjectPropertiesWindow> _objectWindows = [];
    /// <summary>
    /// One card per docked tool key; a key is present only while its tool's content sits inside
    /// that card rather than in its tab.
    /// </summary>
    private readonly Dictionary<string, Border> _fluidDockCards = [];
    /// <summary>
    /// Documents currently subscribed to NodeInserted; ObservePlacementDocuments keeps this set
    /// equal to the open documents.
    /// </summary>
    private readonly HashSet<DocumentViewModel> _placementDocuments = [];
    /// <summary>
    /// Three dock hosts indexed by the numeric WorkspaceDockSide; UpdateFluidDockSizes treats index
    /// 0 as the left column, 1 as the right column and 2 as the bottom row.
    /// </summary>
    private readonly Grid[] _fluidDockHosts = [new(), new(), new()];
    private readonly StudioUpdateService _updateService = new();
    private readonly HashSet<ProjectTreeItemViewModel> _treeSelection = [];
    private readonly DrareTor.Studio.Infrastructure.ExpansionStateStore _inspectorExpansionStates = new();
    /// <summary>
    /// Remembered panel sizes used when expanding panels again, starting at 280, 320 and 210; the
    /// bottom panel starts collapsed.
    /// </summary>
    private double _expandedProjectPanelWidth = 280;
    private double _expandedPropertiesPanelWidth = 320;
    private double _expandedBottomPanelHeight = 210;
    private bool _bottomPanelCollapsed = true;

    /// <summary>
    /// Settings, language, theme and density are applied before InitializeComponent so the markup
    /// it loads resolves against them; the view model and its event wiring follow once the named
    /// elements exist.
    /// </summary>
    public MainWindow(string? startupProjectPath = null, bool floatingWorkspaceProof = false, bool fluidShellPreview = false, StudioSettingsService? settingsService = null)
    {
        _fluidShellPreview = fluidShellPreview;
        ThemeService.AmbientPreview = fluidShellPreview;  // module accents only inside Studio Fluid

        // Blank or whitespace paths mean no startup project; any other path is made absolute
        // against the current directory.
        _startupProjectPath = string.IsNullOrWhiteSpace(startupProjectPath)
            ? null
            : Path.GetFullPath(startupProjectPath);
        // A caller-supplied service wins; otherwise the Fluid preview and the floating proof each
        // get their own settings directory, and a normal run passes null.
        settingsService ??= new StudioSettingsService(fluidShellPreview ? FluidShellPaths.SettingsDirectory : floatingWorkspaceProof ? FloatingProofPaths.SettingsDirectory : null);
        _settingsFilePath = settingsService.SettingsFilePath;
        var settings = settingsService.Load();
        _updateService.SelectChannel(settings.UpdateChannel);
        // The Fluid Shell preview always starts dark and compact, whatever the saved settings say.
        if (fluidShellPreview)
        {
            settings.Theme = StudioTheme.Dark.ToString();
            settings.InterfaceDensity = StudioInterfaceDensity.Compact.ToString();
        }
        LocalizationService.Apply(settings.Language);
        // Parsing is case-insensitive; an unreadable theme falls back to Dark and an unreadable
        // density to Comfortable.
        ThemeService.Apply(Enum.TryParse<StudioTheme>(settings.Theme, true, out var theme) ? theme : StudioTheme.Dark, AmbientFocusPalettes.Normalize(settings.FluidPalette));
        InterfaceDensityService.Apply(Enum.TryParse<StudioInterfaceDensity>(settings.InterfaceDensity, true, out var density)
            ? density : StudioInterfaceDensity.Comfortable);
        App.LogStartup("InitializeComponent started");
        InitializeComponent();
        if (StudioReleaseProfile.IsStudioOnlyPreview)
        {
            // The Studio-only preview labels this item as the Modbus values table.
            OpenOnlineMonitorMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "ModbusValuesTable");
        }
        // Both the proof and the Fluid preview set up the floating workspace, but only the proof
        // opens it on load.
        InitializeFloatingWorkspaceProof(floatingWorkspaceProof || fluidShellPreview, openOnLoad: floatingWorkspaceProof);
        WindowThemeService.Attach(this);
        App.LogStartup("InitializeComponent completed");
        var metaMl = new ScreenMetaMlSerializer();
        var viewModel = new StudioViewModel(
            new ProjectDirectoryService(metaMl),
            metaMl,
            new WpfProjectDialogService(),
            settingsService: settingsService,
            recoveryService: new StudioRecoveryService(settingsService.SettingsDirectory));
        DataContext = viewModel;
        // The fullscreen setting is read through a delegate, so later changes to it are seen; the
        // Fluid preview passes WindowStyle.None, other runs pass null.
        _displayMode = new MainWindowDisplayMode(
            this,
            () => viewModel.Settings.FullscreenMainWindow,
            fluidShellPreview ? WindowStyle.None : null);
        // Runs after DataContext is set, so the Fluid Shell setup can reach the view model.
        if (fluidShellPreview) InitializeFluidShell();
        if (fluidShellPreview)
        {
            // Renderer requests for object properties open property windows in the Fluid Shell.
            AddHandler(RendererHost.ObjectPropertiesRequestedEvent, new RoutedEventHandler(ObjectPropertiesRequested));
            viewModel.Documents.CollectionChanged += ObjectDocumentsChanged;
        }
        viewModel.PropertyChanged += ViewModel_ProjectChanged;
        viewModel.BottomPanelRequested += OnBottomPanelRequested;
        viewModel.RuntimeBrowserRequested += OnRuntimeBrowserRequested;
        viewModel.RuntimeDiagnosticsRequested += OnRuntimeDiagnosticsRequested;
        viewModel.VisualPreviewRequested += OnVisualPreviewRequested;
        viewModel.RuntimeDeployment.CredentialsRequested += RuntimeDeployment_CredentialsRequested;
        viewModel.RuntimeDeployment.DiagnosticsRequested += RuntimeDeployment_DiagnosticsRequested;
        viewModel.RuntimeDeployment.OpenHmiRequested += RuntimeDeployment_OpenHmiRequested;
        viewModel.RuntimeDeployment.EngineArchiveRequested += RuntimeDeployment_EngineArchiveRequested;
        App.LogStartup("Main window view model assigned");
        // Log every button and menu click, including already handled ones.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(LogUserInterfaceAction), handledEventsToo: true);
        AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(LogUserInterfaceAction), handledEventsToo: true);
        PreviewKeyDown += (_, eventArgs) =>
        {
            // Ctrl+Shift+A opens the external AI activity.
            if (eventArgs.Key != Key.A || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
            Surfaces.OpenActivityCommand.Execute(null);
            eventArgs.Handled = true;
        };
        // The menu items share the same command objects as the Ctrl+Shift+A shortcut above.
        ExternalAiActivityMenuItem.Command = Surfaces.OpenActivityCommand;
        ExternalAiReviewMenuItem.Command = Surfaces.OpenPendingCommand;
        ExternalAiSettingsMenuItem.Command = Surfaces.OpenSettingsCommand;
        ExternalAiDiagnosticsMenuItem.Command = Surfaces.OpenDiagnosticsCommand;
        UpdateProjectBadge();
        // Each tick awaits AutosaveAsync every 10 seconds; the timer is created here but not
        // started here.
        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _autosaveTimer.Tick += async (_, _) => await viewModel.AutosaveAsync();
        Loaded += OnLoaded;
        Loaded += (_, _) =>
        {
            // Proof instances do not start the agent bridge.
            if (!floatingWorkspaceProof) StartAgentBridgeOnStartup();
        };
        // The null-conditional call does nothing when no agent host was created.
        Closed += (_, _) => _agentHost?.Dispose();
    }

    /// <summary>
    /// Only works in the Fluid preview, while tools are not being closed and once the dock layout
    /// exists. A floating window is first captured and closed, and an existing card is released, so
    /// docking to a new side rebuilds the card instead of leaving a second copy.
    /// _changingFluidState stays true for the whole rebuild and is cleared in finally even if a
    /// step throws.
    /// </summary>
    internal void DockFluidTool(string key, WorkspaceDockSide side)
    {
        if (!_fluidShellPreview || _closingFluidTools || _fluidDockLayout is null) return;
        _changingFluidState = true;
        try
        {
            if (_fluidTools.TryGetValue(key, out var window))
            {
                WorkspacePlacement.Capture(window, FluidPanel(key));
                window.Close();
            }
            ReleaseFluidDock(key);
            var (tab, toggle) = FluidTool(key);
            var content = tab.Content;
            // The tab gives up its content before the card takes it, because a WPF element can
            // have only one logical parent.
            tab.Content = null;
            var card = new Border
            {
                CornerRadius = new CornerRadius(10), Margin = new Thickness(6), Padding = new Thickness(8, 0, 8, 8)
            };
            card.SetResourceReference(Border.BackgroundProperty, "IslandBackgroundBrush");
            var cardGrid = new Grid();
            // The card is a fixed 36-pixel header row over a content row that takes the remaining
            // height.
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            cardGrid.RowDefinitions.Add(new RowDefinition());
            var header = new DockPanel { LastChildFill = true };
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);
            var undock = new Button
            {
                Content = LocalizationService.Get("FluidFloatPanelAction"),
                MinWidth = 0,
                Padding = new Thickness(8, 0, 8, 0),
                ToolTip = LocalizationService.Get("FluidUndockPanel")
            };
            AutomationProperties.SetName(undock, LocalizationService.Get("FluidFloatPanelAction"));
            undock.Click += (_, _) => UndockFluidTool(key);
            actions.Children.Add(undock);
            var dock = new Button
            {
                Content = "⋯",
                Width = 28,
                Padding = new Thickness(0),
                ToolTip = LocalizationService.Get("FluidDockPanel")
            };
            // The menu offers every WorkspaceDockSide; picking one calls DockFluidTool again,
            // which releases this card and builds a fresh one on the chosen side.
            dock.Click += (_, _) =>
            {
                var menu = new ContextMenu { PlacementTarget = dock };
                foreach (var position in Enum.GetValues<WorkspaceDockSide>())
                {
                    var item = new MenuItem
                    {
                        Header = LocalizationService.Get("FluidDock" + position)
                    };
                    item.Click += (_, _) => DockFluidTool(key, position);
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            };
            actions.Children.Add(dock);
            var close = new Button
            {
                Content = "×",
                Width = 28,
                Padding = new Thickness(0),
                ToolTip = LocalizationService.Get("Close")
            };
            close.Click += (_, _) => CloseFluidTool(key);
            actions.Children.Add(close);
            var title = new TextBlock
            {
                Text = tab.Header?.ToString(),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = LocalizationService.Get("FluidDockedPanelHint")
            };
            title.SetResourceReference(Control.ForegroundProperty, "ToolTitleBrush");
            title.FontWeight = FontWeights.SemiBold;
            header.SetResourceReference(Panel.BackgroundProperty, "InactiveWindowBrush");
            header.Children.Add(title);
            cardGrid.Children.Add(header);
            var contentHost = new ContentControl { Content = content };
            Grid.SetRow(contentHost, 1);
            cardGrid.Children.Add(contentHost);
            card.Child = cardGrid;
            _fluidDockCards[key] = card;
            var panel = FluidPanel(key);
            // RestoreState is set with State so a later restore brings the tool back docked.
            panel.RestoreState = panel.State = WorkspacePanelState.Docked;
            panel.DockSide = side;
            toggle.IsChecked = true;
            if (key == "Project") ProjectPanelMenuItem.IsChecked = true;
            RebuildFluidDocks();
        }
        finally { _changingFluidState = false; }
        // Persisting happens after the finally block, so it is skipped if building the card threw.
        PersistFluidWorkspace();
    }

    /// <summary>
    /// Releases any dock card so the content is back in its tab, marks the panel floating, then
    /// opens the window through OpenFluidTool and returns it.
    /// </summary>
    internal Window UndockFluidTool(string key)
    {
        ReleaseFluidDock(key);
        var panel = FluidPanel(key);
        panel.RestoreState = panel.State = WorkspacePanelState.Floating;
        var window = OpenFluidTool(key);
        PersistFluidWorkspace();
        return window;
    }

    private void ReleaseFluidDock(string key)
    {
        // Does nothing for a tool that is not docked.
        if (!_fluidDockCards.Remove(key, out var card)) return;
        // Single works because the card grid's direct children are the header DockPanel and
        // exactly one ContentControl.
        var contentHost = ((Grid)card.Child).Children.OfType<ContentControl>().Single();
        var content = contentHost.Content;
        contentHost.Content = null;
        var (tab, _) = FluidTool(key);
        tab.Content = content;
        // The card is removed from every host, since the loop does not check which side it was on.
        foreach (var host in _fluidDockHosts) host.Children.Remove(card);
        StudioMotion.StopTree(card);
        RebuildFluidDocks();
    }

    private void RebuildFluidDocks()
    {
        // Clears all three hosts and re-adds every card in _fluidDockCards enumeration order, so
        // each call produces the whole layout from scratch.
        foreach (var host in _fluidDockHosts)
        {
            host.Children.Clear();
            host.RowDefinitions.Clear();
            host.ColumnDefinitions.Clear();
        }
        foreach (var (key, card) in _fluidDockCards)
        {
            Grid.SetRow(card, 0);
            Grid.SetColumn(card, 0);
            var side = FluidPanel(key).DockSide;
            var host = _fluidDockHosts[(int)side];
            // Bottom cards sit side by side in equal star columns, left and right cards stack in
            // equal star rows; two left cards get rows 0 and 1, each half the height.
            if (side == WorkspaceDockSide.Bottom)
            {
                Grid.SetColumn(card, host.ColumnDefinitions.Count);
                host.ColumnDefinitions.Add(new ColumnDefinition());
            }
            else
            {
                Grid.SetRow(card, host.RowDefinitions.Count);
                host.RowDefinitions.Add(new RowDefinition());
            }
            host.Children.Add(card);
        }
        UpdateFluidDockSizes();
    }

    private void FluidWorkspaceSizeChanged(object sender, SizeChangedEventArgs args) => UpdateFluidDockSizes();

    private void UpdateFluidDockSizes()
    {
        if (_fluidDockLayout is null) return;
        var settings = ((StudioViewModel)DataContext).Settings;
        // A side with no cards gets width 0, so its saved width does not take space.
        var left = _fluidDockHosts[0].Children.Count > 0 ? settings.FluidDockLeftWidth : 0;
        var right = _fluidDockHosts[1].Children.Count > 0 ? settings.FluidDockRightWidth : 0;
        // Both side widths shrink by one factor so they fit the space left after subtracting 52
        // and 450 from the window width, never growing past 1. With width 1000, left 280 and right
        // 320, the space is 498 over 600, so scale is 0.83 and the widths become about 232 and
        // 266.
        var scale = Math.Min(1, Math.Max(0, ActualWidth - 52 - 450) / Math.Max(1, left + right));
        _fluidDockLayout.ColumnDefinitions[0].Width = new GridLength(left * scale);
        // Columns 1 and 3 are 5-pixel gaps that only exist beside an occupied side.
        _fluidDockLayout.ColumnDefinitions[1].Width = new GridLength(left > 0 ? 5 : 0);
        _fluidDockLayout.ColumnDefinitions[4].Width = new GridLength(right * scale);
        _fluidDockLayout.ColumnDefinitions[3].Width = new GridLength(right > 0 ? 5 : 0);
        // The bottom height is the saved height capped at the larger of 120 and 40% of the window
        // height; at height 600 the cap is 240, so a saved 300 becomes 240.
        _fluidDockLayout.RowDefinitions[2].Height = new GridLength(_fluidDockHosts[2].Children.Count > 0 ? Math.Min(settings.FluidDockBottomHeight, Math.Max(120, ActualHeight * .4)) : 0);
        _fluidDockLayout.RowDefinitions[1].Height = new GridLength(_fluidDockHosts[2].Children.Count > 0 ? 5 : 0);
    }

    private void CaptureFluidDockSizes()
    {
        if (_fluidDockLayout is null) return;
        var settings = ((StudioViewModel)DataContext).Settings;
        // Only sizes of occupied sides that are at least 180 wide or 120 tall are written back, so
        // an empty or squeezed layout does not overwrite the saved sizes.
        if (_fluidDockHosts[0].Children.Count > 0 && _fluidDockLayout.ColumnDefinitions[0].ActualWidth >= 180)
            settings.FluidDockLeftWidth = _fluidDockLayout.ColumnDefinitions[0].ActualWidth;
        if (_fluidDockHosts[1].Children.Count > 0 && _fluidDockLayout.ColumnDefinitions[4].ActualWidth >= 180)
            settings.FluidDockRightWidth = _fluidDockLayout.ColumnDefinitions[4].ActualWidth;
        if (_fluidDockHosts[2].Children.Count > 0 && _fluidDockLayout.RowDefinitions[2].ActualHeight >= 120)
            settings.FluidDockBottomHeight = _fluidDockLayout.RowDefinitions[2].ActualHeight;
    }

    /// <summary>
    /// Copies each floating window's placement, the dock sizes and the component filter into
    /// settings without persisting them.
    /// </summary>
    private void SaveFluidWorkspaceLayout()
    {
        if (!_fluidShellPreview) return;
        foreach (var (key, window) in _fluidTools) WorkspacePlacement.Capture(window, FluidPanel(key));
        CaptureFluidDockSizes();
        ((StudioViewModel)DataContext).Settings.FluidComponentFilter = ((StudioViewModel)DataContext).ComponentFilter;
    }

    // Saves the component filter and the settings, except while the shell is closing its tools.
    private void PersistFluidWorkspace()
    {
        // Skipped while tools are closing so the shutdown state is not saved.
        if (_closingFluidTools) return;
        ((StudioViewModel)DataContext).Settings.FluidComponentFilter = ((StudioViewModel)DataContext).ComponentFilter;
        ((StudioViewModel)DataContext).PersistSettings();
    }

    private void FluidDisplayChanged()
    {
        // Deferred through the dispatcher so it runs after the display-change notification
        // returns; it is skipped if tools started closing in between.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_closingFluidTools) return;
            WorkspacePlacement.EnsureVisible(this);
            foreach (Window window in OwnedWindows) WorkspacePlacement.EnsureVisible(window);
            _displayMode.Refresh();
        });
    }

    /// <summary>
    /// Uses the dock layout if it exists, otherwise WorkspaceRoot. PointToScreen gives device
    /// pixels, so the size is scaled by DPI to match; 800 wide at 150% scaling gives 1200, and each
    /// side is at least 1.
    /// </summary>
    private Rect FluidWorkspaceRect()
    {
        var anchor = _fluidDockLayout ?? (FrameworkElement)WorkspaceRoot;
        var origin = anchor.PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(anchor);
        return new Rect(origin, new Size(Math.Max(1, anchor.ActualWidth * dpi.DpiScaleX), Math.Max(1, anchor.ActualHeight * dpi.DpiScaleY)));
    }

    private void PlacementDocumentsChanged(object? sender, NotifyCollectionChangedEventArgs args) => ObservePlacementDocuments();

    // Keeps NodeInserted subscribed on exactly the open documents.
    private void ObservePlacementDocuments()
    {
        var documents = ((StudioViewModel)DataContext).Documents;
        // The departed documents are copied with ToArray first, because the set is modified inside
        // the loop.
        foreach (var document in _placementDocuments.Where(document => !documents.Contains(document)).ToArray()) { document.NodeInserted -= FluidNodeInserted; _placementDocuments.Remove(document); }
        // HashSet.Add returns true only for documents not yet tracked, so no document is
        // subscribed twice.
        foreach (var document in documents) if (_placementDocuments.Add(document)) document.NodeInserted += FluidNodeInserted;
    }

    /// <summary>
    /// Acts only when a project is open with a context token, the Components tool is floating, the
    /// sender is a tracked document and the inserted node is found. The new request replaces any
    /// earlier one, so only the latest insert can hide the tool.
    /// </summary>
    internal void FluidNodeInserted(object? sender, string id)
    {
        var viewModel = (StudioViewModel)DataContext;
        if (!viewModel.IsProjectOpen
            || viewModel.ProjectContextToken is not { } contextToken
            || !_fluidTools.TryGetValue("Components", out var componentWindow)
            || sender is not DocumentViewModel document
            || !_placementDocuments.Contains(document)
            || document.Screen.FindNode(id) is not { } node)
            return;
        _pendingComponentHide = new ComponentHideRequest(componentWindow, viewModel, contextToken, document, document.ScreenId, id, node);
        QueueComponentHide();
    }

    // Retries a pending hide once the palette's native drag has finished.
    private void PaletteNativeDragCompleted(object? sender, EventArgs args) => QueueComponentHide();

    private void QueueComponentHide()
    {
        // Nothing is queued while a native drag is active; PaletteNativeDragCompleted calls back
        // here once it ends.
        if (_pendingComponentHide is null || PaletteList.IsNativeDragActive) return;
        var pending = _pendingComponentHide;
        DeferComponentHide(Dispatcher, () =>
        {
            // If a drag became active before the callback, the request stays pending for the
            // drag-completed retry.
            if (_closingFluidTools || PaletteList.IsNativeDragActive) return;
            var viewModel = (StudioViewModel)DataContext;
            _fluidTools.TryGetValue("Components", out var window);
            // A request is valid only if no newer insert replaced it and CanHide still agrees with
            // the current view model, window and panel state.
            var valid = ReferenceEquals(_pendingComponentHide, pending)
                && pending.CanHide(viewModel, window, FluidPanel("Components").State);
            // Only the request this callback was queued for is cleared, so a newer pending request
            // survives.
            if (ReferenceEquals(_pendingComponentHide, pending)) _pendingComponentHide = null;
            if (valid) CloseFluidTool("Components");
        });
    }

    /// <summary>
    /// ContextIdle priority runs the callback after input, rendering and background work already
    /// queued.
    /// </summary>
    internal static void DeferComponentHide(Dispatcher dispatcher, Action callback) => dispatcher.InvokeAsync(callback, DispatcherPriority.ContextIdle);

    // Detaches the Fluid workspace handlers.
    private void StopFluidWorkspace()
    {
        if (!_fluidShellPreview) return;
        // Clearing the request makes any callback already queued fail its ReferenceEquals check,
        // so the Components tool is not closed during shutdown.
        _pendingComponentHide = null;

        SizeChanged -= FluidWorkspaceSizeChanged;
        _displayMode.DisplayChanged -= FluidDisplayChanged;
        ((StudioViewModel)DataContext).Documents.CollectionChanged -= PlacementDocumentsChanged;
        PaletteList.NativeDragCompleted -= PaletteNativeDragCompleted;
        // Every tracked document is unsubscribed before the set is emptied, leaving no
        // NodeInserted handler behind.
        foreach (var document in _placementDocuments) document.NodeInserted -= FluidNodeInserted;
        _placementDocuments.Clear();
    }
}
