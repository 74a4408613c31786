/*
 * Provides a borderless window shell that themes itself. In ambient preview it also loads two
 * style dictionaries, applies IslandWindowStyle and a custom WindowChrome, and binds the close,
 * minimize and dock commands. Tool windows report pin changes and dock choices through events. The
 * template part "IslandBody" gets one entrance animation from StudioMotion, started by whichever
 * of template application, the body's Loaded event or ContentRendered comes first. Closing stops
 * animations, resets the body and drops all event subscribers.
 */
using DrareTor.Studio.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// Borderless WPF island shell.
/// </summary>
internal class IslandWindow : Window {
    public static readonly DependencyProperty IsWorkspaceToolProperty =
        DependencyProperty.Register(nameof(IsWorkspaceTool), typeof(bool), typeof(IslandWindow),
            new PropertyMetadata(false));
    /// <summary>
    /// The change callback raises ToolPinChanged on every change of IsToolPinned.
    /// </summary>
    public static readonly DependencyProperty IsToolPinnedProperty =
        DependencyProperty.Register(nameof(IsToolPinned), typeof(bool), typeof(IslandWindow),
            new PropertyMetadata(false, static (target, _) =>
                ((IslandWindow)target).ToolPinChanged?.Invoke(target, EventArgs.Empty)));
    public bool IsWorkspaceTool {
        get => (bool)GetValue(IsWorkspaceToolProperty);
        set => SetValue(IsWorkspaceToolProperty, value);
    }
    public bool IsToolPinned {
        get => (bool)GetValue(IsToolPinnedProperty);
        set => SetValue(IsToolPinnedProperty, value);
    }
    internal event EventHandler? ToolPinChanged;
    internal event Action<WorkspaceDockSide>? DockRequested;

    /// <summary>
    /// PinnedChanged removes the drag caption while the position is pinned.
    /// </summary>
    public static readonly DependencyProperty IsPositionPinnedProperty =
        DependencyProperty.Register(nameof(IsPositionPinned), typeof(bool), typeof(IslandWindow),
            new PropertyMetadata(false, PinnedChanged));
    public bool IsPositionPinned {
        get => (bool)GetValue(IsPositionPinnedProperty);
        set => SetValue(IsPositionPinnedProperty, value);
    }

    private FrameworkElement? _body;
    private StudioMotion.MotionRun? _entrance;
    /// <summary>
    /// Becomes true once the entrance has been started and is never reset, so re-templating does
    /// not replay it.
    /// </summary>
    private bool _entered;

    internal bool PanelEntrance { get; set; }

    internal IslandWindow() {
        WindowThemeService.Attach(this, ThemeService.AmbientPreview);
        // Outside ambient preview, none of the styles, chrome or command bindings below are added.
        if (!ThemeService.AmbientPreview) return;
        Resources.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri(
                "/DrareTor.Studio;component/Resources/FluidShellStyles.xaml",
                UriKind.Relative) });
        Resources.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri(
                "/DrareTor.Studio;component/Resources/IslandStyles.xaml",
                UriKind.Relative) });
        // A resource reference, so the style is looked up through the merged dictionaries just
        // added.
        SetResourceReference(StyleProperty, "IslandWindowStyle");
        // The 36-pixel caption is the drag strip; PinnedChanged restores this same value on unpin.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 36, ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(12), GlassFrameThickness = new Thickness(1),
            UseAeroCaptionButtons = false });
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
            (_, _) => Close()));
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
            (_, _) => WindowState = WindowState.Minimized));
        CommandBindings.Add(new CommandBinding(WorkspaceCommands.Dock,
            (_, _) => OpenDockMenu()));
    }

    private void OpenDockMenu() {
        // Only workspace tools offer docking. The menu is built fresh each time, with one item per
        // WorkspaceDockSide and a header taken from the key "FluidDock" plus the side's name.
        if (!IsWorkspaceTool) return;
        var menu = new ContextMenu();
        foreach (var side in Enum.GetValues<WorkspaceDockSide>()) {
            var item = new MenuItem {
                Header = LocalizationService.Get("FluidDock" + side) };
            // Each foreach iteration has its own side variable, so every item reports its own
            // side.
            item.Click += (_, _) => DockRequested?.Invoke(side);
            menu.Items.Add(item);
        }
        // Falls back to the window itself when the template has no "DockAction" part.
        menu.PlacementTarget = GetTemplateChild("DockAction") as UIElement ?? this;
        menu.IsOpen = true;
    }

    public override void OnApplyTemplate() {
        // On re-templating, the earlier run is disposed and the old body is unhooked before the
        // new part is fetched.
        _entrance?.Dispose();
        if (_body is not null) _body.Loaded -= BodyLoaded;
        base.OnApplyTemplate();
        _body = GetTemplateChild("IslandBody") as FrameworkElement;
        if (_body is not null) {
            // Starts visible; BeginEntrance hides it only when motion is enabled.
            _body.Opacity = 1;
            // Content may load before or after the window's ContentRendered
            // event. Start exactly one presentation, whichever arrives first.
            if (!_entered) {
                _body.Loaded += BodyLoaded;
                if (_body.IsLoaded) BeginEntrance();
            }
        }
    }

    private void BodyLoaded(object sender, RoutedEventArgs args) => BeginEntrance();

    private void BeginEntrance() {
        // Checked and set first so that the three triggers start at most one entrance.
        if (_entered) return;
        _entered = true;
        if (_body is null) return;
        _body.Loaded -= BodyLoaded;
        _entrance?.Dispose();
        // With motion disabled the body stays at full opacity.
        if (StudioMotion.Enabled) _body.Opacity = 0;
        _entrance = StudioMotion.Enter(_body, PanelEntrance);
    }

    protected override void OnContentRendered(EventArgs args) {
        base.OnContentRendered(args);
        BeginEntrance();
    }

    protected override void OnClosed(EventArgs args) {
        _entrance?.Dispose();
        _entrance = null;
        StudioMotion.StopTree(this);
        if (_body is not null) {
            _body.Loaded -= BodyLoaded;
            // The body is returned to full opacity and an identity transform so no partly animated
            // state is left on it.
            _body.Opacity = 1;
            _body.RenderTransform = Transform.Identity;
        }
        _body = null;
        // Clearing the events releases subscribers that would otherwise stay referenced by this
        // window.
        ToolPinChanged = null;
        DockRequested = null;
        base.OnClosed(args);
    }

    private static void PinnedChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        var chrome = WindowChrome.GetWindowChrome((Window)target);
        // A caption height of 0 removes the drag area while pinned, and 36 restores it; without a
        // WindowChrome the pin changes nothing here.
        if (chrome is not null) chrome.CaptionHeight = (bool)args.NewValue ? 0 : 36;
    }
}
