/*
 * Applies the current ThemeService theme to a WPF window's native frame by setting DWM window
 * attributes, and applies it again whenever the theme changes. A window opts in either through the
 * UseApplicationTheme attached property or by calling Attach directly. An IsAttached flag stored
 * on the window keeps a second attach from subscribing again. Closing the window removes all three
 * handlers and clears the flag, so the static ThemeChanged event no longer keeps the window alive.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DrareTor.Studio.Services;

public static class WindowThemeService
{
    /// <summary>
    /// Opt-in declarative adoption of the shared application theme for a window.
    /// </summary>
    public static readonly DependencyProperty UseApplicationThemeProperty =
        DependencyProperty.RegisterAttached("UseApplicationTheme", typeof(bool), typeof(WindowThemeService), new PropertyMetadata(false, (target, args) =>
        {
            // Only a change to true attaches; setting the property back to false does nothing, and
            // detaching happens only on close.
            if (target is Window window && args.NewValue is bool enabled && enabled) Attach(window);
        }));

    public static bool GetUseApplicationTheme(DependencyObject target) => (bool)target.GetValue(UseApplicationThemeProperty);

    public static void SetUseApplicationTheme(DependencyObject target, bool value) => target.SetValue(UseApplicationThemeProperty, value);

    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached("IsAttached", typeof(bool), typeof(WindowThemeService), new PropertyMetadata(false));

    internal static bool IsAttached(Window window) => (bool)window.GetValue(IsAttachedProperty);
    private const int UseImmersiveDarkMode = 20;
    private const int UseImmersiveDarkModeBefore20H1 = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr windowHandle, int attribute, ref int value, int valueSize);

    public static void Attach(Window window, bool preferRoundedCorners = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Without this guard a repeated attach would add a second set of handlers.
        if (IsAttached(window)) return;
        window.SetValue(IsAttachedProperty, true);
        // The optional parameters let one local function serve both as an EventHandler and as a
        // direct call; -= in OnClosed matches because the delegates share the same method and
        // closure.
        void Apply(object? sender = null, EventArgs? eventArgs = null) => WindowThemeService.Apply(window, preferRoundedCorners);

        window.SourceInitialized += Apply;
        window.Closed += OnClosed;
        ThemeService.ThemeChanged += Apply;
        // If the handle already exists, SourceInitialized has already fired, so the theme is
        // applied right away.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();

        void OnClosed(object? sender, EventArgs eventArgs)
        {
            ThemeService.ThemeChanged -= Apply;
            window.SourceInitialized -= Apply;
            window.Closed -= OnClosed;
            window.ClearValue(IsAttachedProperty);
        }
    }

    private static void Apply(Window window, bool preferRoundedCorners)
    {
        if (!OperatingSystem.IsWindows()) return;
        var handle = new WindowInteropHelper(window).Handle;
        // Without a native handle there is no frame to style yet.
        if (handle == IntPtr.Zero) return;

        int useDarkMode = ThemeService.Current == StudioTheme.Dark ? 1 : 0;
        // A nonzero HRESULT from the newer attribute triggers a retry with the older one; the
        // retry's result is ignored.
        if (DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref useDarkMode, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, UseImmersiveDarkModeBefore20H1, ref useDarkMode, sizeof(int));

        // The corner preference is only requested when the caller asked for it and the build is
        // 22000 or later.
        if (preferRoundedCorners && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
        {
            int roundedCorners = 2;
            DwmSetWindowAttribute(handle, 33, ref roundedCorners, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
        }
    }
}
