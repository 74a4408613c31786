/*
 * Moves existing shell views (the tool tabs and the global search surface) out of their usual
 * parents into owned floating windows, opens one object-properties window per project context,
 * document and node, and builds the dock grid that docked tools live in. Open tool windows are
 * tracked in _fluidTools, docked ones in _fluidDockCards, the search window in _fluidSearch and
 * object windows in _objectWindows. Sizes and positions are written back into WorkspacePanelLayout
 * objects kept in the view model's Settings, so a later open reuses them. InitializeFluidWorkspace
 * builds the grid, RestoreFluidWorkspace reopens panels once per open project, and CloseFluidTools
 * sets _closingFluidTools so that no open call succeeds during teardown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DrareTor.Rendering.Core;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using DrareTor.Studio.Services.Ai;
using DrareTor.Studio.Experimental;
using DrareTor.Studio.Controls;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio;

public partial class MainWindow
{
    /// <summary>
    /// Returns the open window for the key, or null when the preview shell is off, shutdown is
    /// running, or the panel's state sends it to the dock instead; otherwise it moves the tab's
    /// view into a new IslandWindow, registers it and places it.
    /// </summary>
    internal Window? OpenFluidTool(string key)
    {
        // During CloseFluidTools this flag is already set, so nothing started while tearing down
        // can create a new window.
        if (!_fluidShellPreview || _closingFluidTools) return null;
        // Only one window exists per key; reopening brings a minimized window back and activates
        // it instead of building a second one.
        if (_fluidTools.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return existing;
        }
        var layout = FluidPanel(key);
        // A Hidden panel comes back in the state it was hidden from, so a panel hidden while
        // docked is docked again; no window is created, hence the null.
        if (layout.State == WorkspacePanelState.Docked ||
            (layout.State == WorkspacePanelState.Hidden && layout.RestoreState == WorkspacePanelState.Docked))
        {
            DockFluidTool(key, layout.DockSide);
            return null;
        }
        bool pinned = layout.State == WorkspacePanelState.PinnedFloating ||
                      (layout.State == WorkspacePanelState.Hidden && layout.RestoreState == WorkspacePanelState.PinnedFloating);
        // Any other state, including Hidden with a non-pinned restore state, becomes
        // AutohideFloating; both fields are set so a later hide has the floating state to return
        // to.
        layout.RestoreState = layout.State = pinned ? WorkspacePanelState.PinnedFloating : WorkspacePanelState.AutohideFloating;
        // Clears any dock for this key before the view is taken, so the key is not left tracked as
        // both docked and floating (ToggleFluidTool checks both).
        ReleaseFluidDock(key);
        var surface = FluidTool(key);
        var (tab, button) = surface;
        var view = tab.Content;
        var tool = new IslandWindow
        {
            Owner = this,
            Title = tab.Header?.ToString() ?? key,
            ShowInTaskbar = false,
            PanelEntrance = true,
            Width = layout.Width,
            Height = layout.Height,
            MinWidth = 280,
            MinHeight = 300,
            IsWorkspaceTool = true,
            IsToolPinned = pinned,
            Tag = "WorkspaceTool",
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // The moved view still resolves the main window's resources once it sits in another
        // window.
        tool.Resources.MergedDictionaries.Add(Resources);
        // Bound rather than copied, so the tool follows any later DataContext change on the main
        // window.
        tool.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
        AttachFluidCommands(tool);
        tool.Closed += (_, _) => FluidToolClosed(key, tab, button);
        tool.ToolPinChanged += (_, _) => FluidToolPinChanged(key, tool);
        tool.DockRequested += side => FluidToolDockRequested(key, side);
        // Registered before Show, so a reentrant OpenFluidTool for the same key finds this window
        // rather than making another.
        _fluidTools.Add(key, tool);
        button.IsChecked = true;
        // The Project panel is also mirrored by a menu item, which CloseFluidTool and
        // SuspendFluidWorkspace uncheck again.
        if (key == "Project") ProjectPanelMenuItem.IsChecked = true;
        try
        {
            // A WPF element can have only one logical parent, so the view must leave the tab
            // before the window can take it.
            tab.Content = null;
            tool.Content = view;
            // Window locations are measured in device-independent units. Show the
            // tool first, then apply the placement rule with that monitor's real scale.
            tool.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            tool.Show();
            var scale = WorkspacePlacement.Scale(tool);
            var workAreas = WorkspacePlacement.WorkAreas();
            // A saved physical position is reused and only kept with its caption on screen;
            // without one, First picks a spot from the workspace rectangle and other owned
            // windows' rectangles. Sizes go from DIPs to physical pixels, e.g. width 340 at scale
            // 1.5 gives 510.
            var target = layout.PhysicalLeft is not null && layout.PhysicalTop is not null
                ? WorkspacePlacement.KeepCaptionVisible(
                    new Rect(
                        layout.PhysicalLeft.GetValueOrDefault(),
                        layout.PhysicalTop.GetValueOrDefault(),
                        layout.Width * scale,
                        layout.Height * scale),
                    workAreas,
                    scale)
                : WorkspacePlacement.First(
                    key,
                    FluidWorkspaceRect(),
                    new Size(layout.Width * scale, layout.Height * scale),
                    workAreas,
                    OwnedWindows.Cast<Window>().Where(owned => owned != tool).Select(WorkspacePlacement.WindowRect)
                        .Where(rect => !rect.IsEmpty).ToArray(),
                    scale);
            WorkspacePlacement.Place(tool, target, layout.Width, layout.Height);
            // Every move or resize writes into the layout object kept in Settings, so the next
            // open starts from the last geometry.
            tool.LocationChanged += (_, _) => WorkspacePlacement.Capture(tool, layout);
            tool.SizeChanged += (_, _) => WorkspacePlacement.Capture(tool, layout);
            // Captures once right away, so the placed geometry is saved even if the user never
            // moves the window.
            WorkspacePlacement.Capture(tool, layout);
        }
        catch
        {
            // An invalid WPF visual or cross-thread close must not leave a stale
            // window registered as the canonical instance of its tool.
            tool.Close();
            // Runs the same cleanup as a normal close so the key is not left registered, then
            // rethrows so the caller still sees the failure.
            FluidToolClosed(key, tab, button);
            throw;
        }
        StudioDiagnostics.Current.Information("FluidShell", "ToolOpened", "An existing tool view was opened in an owned window.", null,
            new Dictionary<string, object?> { ["tool"] = key, ["visible"] = tool.IsVisible });
        return tool;
    }

    /// <summary>
    /// Anything open, whether floating or docked, is closed; otherwise it is opened.
    /// </summary>
    private void ToggleFluidTool(string key)
    {
        if (_fluidTools.ContainsKey(key) || _fluidDockCards.ContainsKey(key)) CloseFluidTool(key);
        else OpenFluidTool(key);
    }

    private void CloseFluidTool(string key)
    {
        // A floating tool saves its final geometry, then closes; the Closed handler does the rest
        // of the cleanup.
        if (_fluidTools.TryGetValue(key, out var tool))
        {
            WorkspacePlacement.Capture(tool, FluidPanel(key));
            tool.Close();
            return;
        }
        if (_fluidDockCards.ContainsKey(key))
        {
            var layout = FluidPanel(key);
            // Remembering the docked state as RestoreState is what lets OpenFluidTool dock the
            // panel again when it is next opened.
            layout.RestoreState = layout.State;
            layout.State = WorkspacePanelState.Hidden;
            ReleaseFluidDock(key);
            // Item2 is the toolbar toggle button that FluidTool returns with the tab.
            FluidTool(key).Item2.IsChecked = false;
            PersistFluidWorkspace();
            if (key == "Project") ProjectPanelMenuItem.IsChecked = false;
        }
    }

    /// <summary>
    /// Copies the main window's KeyBindings onto an owned window; Delete bindings are not copied,
    /// so Delete presses there do not reach the main window's Delete command.
    /// </summary>
    private void AttachFluidCommands(Window window)
    {
        // Clone the main window's bindings onto the new owned surface instead of re-mapping chords.
        foreach (var template in InputBindings.OfType<KeyBinding>().Where(binding => binding.Key != Key.Delete))
        {
            var binding = new KeyBinding { Key = template.Key, Modifiers = template.Modifiers };
            var commandBinding = BindingOperations.GetBinding(template, InputBinding.CommandProperty);
            // The Command's data binding is copied, not its value, so it resolves against the new
            // window's DataContext; a template whose Command has no binding gives a KeyBinding
            // with no command.
            if (commandBinding is not null) BindingOperations.SetBinding(binding, InputBinding.CommandProperty, commandBinding);
            window.InputBindings.Add(binding);
        }
        window.PreviewKeyDown += FluidWindow_KeyDown;
    }

    private void FluidWindow_KeyDown(object sender, KeyEventArgs args)
    {
        // Modifiers must match exactly: Ctrl+Shift+A opens the activity surface, while
        // Ctrl+Shift+Alt+A does nothing here.
        if (args.Key != Key.A || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
        Surfaces.OpenActivityCommand.Execute(null);
        args.Handled = true;
    }

    private void ReleaseFluidCommands(Window window)
    {
        window.PreviewKeyDown -= FluidWindow_KeyDown;
        // Clears every input binding on the window, not only those copied by AttachFluidCommands.
        window.InputBindings.Clear();
    }

    private void CloseFluidTools()
    {
        // Set first so Closed handlers and open calls made during teardown cannot recreate
        // windows.
        _closingFluidTools = true;
        StopFluidWorkspace();
        // Iterates over snapshots so close handlers can change the dictionaries without breaking
        // the loop; the final Clear drops any entries still left.
        foreach (var window in _fluidTools.Values.ToArray()) window.Close();
        foreach (var key in _fluidDockCards.Keys.ToArray()) ReleaseFluidDock(key);
        _fluidSearch?.Close();
        _fluidTags?.Close();
        _fluidTools.Clear();
    }

    private void FluidTool_Click(object sender, RoutedEventArgs args)
    {
        // The button's string Tag is the panel key used by the layout and window dictionaries.
        if (sender is not ToggleButton { Tag: string key }) return;
        ToggleFluidTool(key);
    }

    private void FluidSettings_Click(object sender, RoutedEventArgs args)
    {
        // Settings is a dialog gateway, not a persistent workspace panel.
        if (sender is ToggleButton toggle) toggle.IsChecked = false;
        // The toggle is unchecked right away, so the button never stays checked after Settings
        // opens.
        OpenSettings_Click(sender, args);
    }

    private void FluidMinimize_Click(object sender, RoutedEventArgs args) => SystemCommands.MinimizeWindow(this);

    private void FluidMaximize_Click(object sender, RoutedEventArgs args)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }

    private void FluidClose_Click(object sender, RoutedEventArgs args) => Close();

    private void FluidSearch_Click(object sender, RoutedEventArgs args)
    {
        // Pressing the search button while the search window exists closes it instead.
        if (_fluidSearch is not null) { _fluidSearch.Close(); return; }
        OpenFluidSearch();
    }

    private void OpenGlobalSearch_Click(object sender, RoutedEventArgs args)
    {
        // Without the preview shell, search stays inline in the main window and just gets focus.
        if (_fluidShellPreview) { OpenFluidSearch(); return; }
        GlobalSearchComboBox.Focus();
    }

    /// <summary>
    /// Returns the search window, creating it by moving GlobalSearchSurface out of its panel;
    /// returns null when preview is off, shutdown is running, or the surface is no longer inside a
    /// Panel.
    /// </summary>
    internal Window? OpenFluidSearch()
    {
        if (!_fluidShellPreview || _closingFluidTools) return null;
        if (_fluidSearch is not null)
        {
            if (_fluidSearch.WindowState == WindowState.Minimized) _fluidSearch.WindowState = WindowState.Normal;
            _fluidSearch.Activate();
            GlobalSearchComboBox.Focus();
            return _fluidSearch;
        }
        if (GlobalSearchSurface.Parent is not Panel parent) return null;
        // The parent and index are handed to FluidSearchClosed so the surface can return to the
        // same slot.
        int position = parent.Children.IndexOf(GlobalSearchSurface);
        var window = new IslandWindow
        {
            Owner = this,
            Title = LocalizationService.Get("SearchLabel"),
            ShowInTaskbar = false,
            PanelEntrance = true,
            Width = 460,
            Height = 170,
            MinWidth = 400,
            MinHeight = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
        };
        window.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
        window.Resources.MergedDictionaries.Add(Resources);
        AttachFluidCommands(window);
        window.Closed += (_, _) => FluidSearchClosed(window, parent, position);
        _fluidSearch = window;
        FluidSearchButton.IsChecked = true;
        try
        {
            // Removed from its panel before becoming window content, since it can have only one
            // parent.
            parent.Children.Remove(GlobalSearchSurface);
            window.Content = GlobalSearchSurface;
            window.Show();
            GlobalSearchComboBox.Focus();
        }
        catch
        {
            // Do not leave a handler that later adopts an unloaded document surface.
            window.Close();
            FluidSearchClosed(window, parent, position);
            throw;
        }
        return window;
    }

    private void FluidDiagnostics_Click(object sender, RoutedEventArgs args)
    {
        // Toggles the bottom panel, always selects the Problems tab, and keeps the button's check
        // in step with whether the panel is shown.
        SetBottomPanelCollapsed(!_bottomPanelCollapsed);
        BottomTabs.SelectedItem = ProblemsTab;
        FluidDiagnosticsButton.IsChecked = !_bottomPanelCollapsed;
    }

    private void ObjectPropertiesRequested(object sender, RoutedEventArgs args)
    {
        // Only requests raised from a RendererHost whose DataContext is a DocumentViewModel are
        // handled; others continue to route.
        if (args is not ObjectPropertiesRequestEventArgs request ||
            request.OriginalSource is not RendererHost { DataContext: DocumentViewModel document }) return;
        OpenObjectProperties(document, request.NodeId, request.ScreenBounds);
        args.Handled = true;
    }

    /// <summary>
    /// Opens or reuses a window per (project context, document, node); returns null when the
    /// preview shell is off, no project context exists, the document is not open, or the node is
    /// not on its screen.
    /// </summary>
    internal Window? OpenObjectProperties(DocumentViewModel document, string nodeId, Rect? screenBounds = null)
    {
        var vm = (StudioViewModel)DataContext;
        if (!_fluidShellPreview || vm.ProjectContextToken is not { } context ||
            !vm.Documents.Contains(document) || document.Screen.FindNode(nodeId) is null) return null;
        var key = (context, document, nodeId);
        if (_objectWindows.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return existing;
        }

        // The session gets delegates instead of values, so permission, validation, revision and
        // tags are read live from the view model.
        var session = new ObjectEditSession(context, document, nodeId, () => vm.CanModifyActiveProjectContext,
            (type, value) => vm.ValidateObjectParameterSafe(type, value), () => vm.WorkspaceRevision, () => vm.ProjectTags);
        // The layout key survives restarts: the upper-cased project file path (or the context when
        // there is no path), screen id and node id, joined by newlines and hashed to a
        // 64-character SHA-256 hex string.
        var canonical = Encoding.UTF8.GetBytes((vm.ProjectFilePath?.ToUpperInvariant() ?? context) + "\n" + document.ScreenId + "\n" + nodeId);
        var objectKey = Convert.ToHexString(SHA256.HashData(canonical));
        // First use stores a 540 by 650 layout in Settings, and geometry captures later update
        // that same object.
        if (!vm.Settings.ObjectPropertiesLayouts.TryGetValue(objectKey, out var layout))
            vm.Settings.ObjectPropertiesLayouts[objectKey] = layout = new WorkspacePanelLayout { Width = 540, Height = 650 };
        var window = new ObjectPropertiesWindow(this, session, link => LinkObjectProperty(document, nodeId, link))
        {
            Width = layout.Width,
            Height = layout.Height,
        };
        window.Resources.MergedDictionaries.Add(Resources);
        window.Closed += (_, _) => ObjectWindowClosed(key, window);
        // Registered before Show, so a reentrant request for the same key reuses this window.
        _objectWindows[key] = window;
        window.Show();
        StudioDiagnostics.Current.Information("Workspace", "ObjectPropertiesOpened", "Addressed object properties window opened.");
        var scale = WorkspacePlacement.Scale(window);
        var workAreas = WorkspacePlacement.WorkAreas();
        // Same placement rule as tool windows, but under the shared "ObjectProperties" key and
        // with the requesting node's screen bounds passed to First.
        var target = layout.PhysicalLeft is not null && layout.PhysicalTop is not null
            ? WorkspacePlacement.KeepCaptionVisible(
                new Rect(
                    layout.PhysicalLeft.GetValueOrDefault(),
                    layout.PhysicalTop.GetValueOrDefault(),
                    layout.Width * scale,
                    layout.Height * scale),
                workAreas,
                scale)
            : WorkspacePlacement.First(
                "ObjectProperties",
                FluidWorkspaceRect(),
                new Size(window.Width * scale, window.Height * scale),
                workAreas,
                OwnedWindows.Cast<Window>().Where(owned => owned != window).Select(WorkspacePlacement.WindowRect)
                    .Where(rect => !rect.IsEmpty).ToArray(),
                scale,
                screenBounds);
        WorkspacePlacement.Place(window, target, layout.Width, layout.Height);
        window.LocationChanged += (_, _) => WorkspacePlacement.Capture(window, layout);
        window.SizeChanged += (_, _) => WorkspacePlacement.Capture(window, layout);
        WorkspacePlacement.Capture(window, layout);
        return window;
    }

    private void RefreshObjectWindows()
    {
        // Each open object window re-checks itself; the snapshot lets a window close without
        // breaking the loop.
        foreach (var window in _objectWindows.Values.ToArray()) window.RefreshValidity();
    }

    /// <summary>
    /// Any change to the documents collection makes each object window re-check its validity.
    /// </summary>
    private void ObjectDocumentsChanged(object? sender, NotifyCollectionChangedEventArgs args) => RefreshObjectWindows();

    /// <summary>
    /// Returns the stored layout for a key, creating and storing one on first use (width 410 for
    /// Components, 340 otherwise), so callers always change the same persisted object.
    /// </summary>
    private WorkspacePanelLayout FluidPanel(string key)
    {
        var settings = ((StudioViewModel)DataContext).Settings;
        if (!settings.FluidPanels.TryGetValue(key, out var panel))
            settings.FluidPanels[key] = panel = new WorkspacePanelLayout { Width = key == "Components" ? 410 : 340 };
        return panel;
    }

    private void InitializeFluidWorkspace()
    {
        _fluidDockLayout = new Grid();
        // Five columns: left dock, splitter, star-sized center, splitter, right dock; every column
        // except the center starts at zero width.
        foreach (double width in new[] { 0D, 0D, 1D, 0D, 0D })
            _fluidDockLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = width == 1D ? new GridLength(1, GridUnitType.Star) : new GridLength(0) });
        // Rows: star-sized center, zero-height splitter row, zero-height bottom dock row.
        _fluidDockLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _fluidDockLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        _fluidDockLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        // Reparent the shell's own center workbench and preview panel into the
        // dock grid instead of constructing a second editor surface.
        foreach (var item in new FrameworkElement[] { FluidWelcome, WorkspaceRoot, FloatingProofCanvasSlot })
        {
            // Taken out of ShellRoot first, as each element can have only one parent, then put in
            // the center cell.
            ShellRoot.Children.Remove(item);
            Grid.SetColumn(item, 2);
            Grid.SetRow(item, 0);
            Grid.SetRowSpan(item, 1);
            _fluidDockLayout.Children.Add(item);
        }
        Grid.SetRow(_fluidDockLayout, 2);
        Grid.SetColumn(_fluidDockLayout, 1);
        ShellRoot.Children.Add(_fluidDockLayout);
        for (int i = 0; i < 3; i++)
        {
            var host = _fluidDockHosts[i];
            // Host 0 goes to the left column, host 1 to the right column, and host 2 to the bottom
            // row across all five columns.
            Grid.SetColumn(host, i == 1 ? 4 : 0);
            Grid.SetRow(host, i == 2 ? 2 : 0);
            if (i == 2) Grid.SetColumnSpan(host, 5);
            _fluidDockLayout.Children.Add(host);
            var splitter = new GridSplitter { Background = Brushes.Transparent, ShowsPreview = true };
            if (i == 2)
            {
                splitter.Height = 5;
                splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                Grid.SetRow(splitter, 1);
                Grid.SetColumnSpan(splitter, 5);
                splitter.ResizeDirection = GridResizeDirection.Rows;
            }
            else
            {
                splitter.Width = 5;
                splitter.VerticalAlignment = VerticalAlignment.Stretch;
                Grid.SetColumn(splitter, i == 0 ? 1 : 3);
                splitter.ResizeDirection = GridResizeDirection.Columns;
            }
            // Each splitter resizes the tracks on either side of it, e.g. the column-1 splitter
            // trades width between the left dock and the center.
            splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            // Dock sizes are saved only when a drag ends, not on every move.
            splitter.DragCompleted += (_, _) => { CaptureFluidDockSizes(); PersistFluidWorkspace(); };
            _fluidDockLayout.Children.Add(splitter);
        }
        var vm = (StudioViewModel)DataContext;
        // Restores the component filter saved in settings.
        vm.ComponentFilter = vm.Settings.FluidComponentFilter;
        vm.Documents.CollectionChanged += PlacementDocumentsChanged;
        PaletteList.NativeDragCompleted += PaletteNativeDragCompleted;
        SizeChanged += FluidWorkspaceSizeChanged;
        _displayMode.DisplayChanged += FluidDisplayChanged;
        ObservePlacementDocuments();
    }

    private void RestoreFluidWorkspace()
    {
        // Runs once per open project; SuspendFluidWorkspace resets the flag so the next project
        // restores again.
        if (_restoredFluidWorkspace || _closingFluidTools || !((StudioViewModel)DataContext).IsProjectOpen) return;
        _restoredFluidWorkspace = true;
        // OpenFluidTool itself decides, from each panel's state, whether the panel docks or
        // floats.
        foreach (var key in new[] { "Project", "Components", "Layers" })
            if (FluidPanel(key).State != WorkspacePanelState.Hidden) OpenFluidTool(key);
    }

    /// <summary>
    /// Closes floating and docked tools without marking docked panels Hidden, unlike
    /// CloseFluidTool, so their stored states remain for the next restore.
    /// </summary>
    private void SuspendFluidWorkspace()
    {
        if (_closingFluidTools) return;
        _restoredFluidWorkspace = false;
        _pendingComponentHide = null;
        bool changingState = _changingFluidState;
        // The previous value is put back in finally, so a nested call keeps an outer true in
        // place.
        _changingFluidState = true;
        try
        {
            foreach (var window in _fluidTools.Values.ToArray()) window.Close();
            foreach (var key in _fluidDockCards.Keys.ToArray())
            {
                ReleaseFluidDock(key);
                FluidTool(key).Item2.IsChecked = false;
            }
            ProjectPanelMenuItem.IsChecked = false;
        }
        finally
        {
            _changingFluidState = changingState;
        }
    }

    internal void SetFluidToolPinned(string key, bool pinned)
    {
        // Only applies to a floating IslandWindow; a key that is docked or not open is ignored.
        if (_fluidTools.TryGetValue(key, out var window) && window is IslandWindow surface) surface.IsToolPinned = pinned;
    }

    internal WorkspacePanelState FluidToolState(string key) => FluidPanel(key).State;
}
