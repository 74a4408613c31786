using System.Windows;
using Microsoft.Win32;

namespace DrareTor.Studio;

/// <summary>
/// Keeps the main window's frame in the mode the settings ask for (windowed or full screen, or the frame style the
/// Fluid shell forces) and tells the shell when the displays change, so it can keep its windows visible.
/// </summary>
public sealed class MainWindowDisplayMode
{
    private readonly Window _window;
    private readonly Func<bool> _fullscreen;
    private readonly WindowStyle? _forcedStyle;

    public MainWindowDisplayMode(Window window, Func<bool> fullscreen, WindowStyle? forcedStyle)
    {
        _window = window;
        _fullscreen = fullscreen;
        _forcedStyle = forcedStyle;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        window.DpiChanged += (_, _) => DisplayChanged?.Invoke();
        window.Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        Refresh();
    }

    /// <summary>Raised when a display was added, removed or changed its resolution or scale.</summary>
    public event Action? DisplayChanged;

    /// <summary>Applies the frame style and the full-screen setting again.</summary>
    public void Refresh()
    {
        if (_fullscreen())
        {
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.WindowState = WindowState.Maximized;
            return;
        }
        _window.WindowStyle = _forcedStyle ?? WindowStyle.SingleBorderWindow;
        _window.ResizeMode = ResizeMode.CanResize;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs args) =>
        _window.Dispatcher.InvokeAsync(() => DisplayChanged?.Invoke());
}
