using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// Temporary native hit-area lease on one floating panel while an object is dragged beneath it
/// (<see cref="DragIslandCoordinator"/>). The panel fades so the object stays visible; in capture
/// mode its window also becomes layered and transparent to input, so the pointer reaches the canvas
/// below. Disposing the lease restores the panel's opacity and extended window style.
/// </summary>
internal sealed class DragIslandLease : IDisposable
{
    private const int ExtendedStyleIndex = -20; // GWL_EXSTYLE
    private const long Transparent = 0x00000020; // WS_EX_TRANSPARENT
    private const long Layered = 0x00080000; // WS_EX_LAYERED
    private const double LeasedOpacity = 0.35;

    private static readonly (long Flag, string Name)[] KnownStyles =
    [
        (0x00000008, "TOPMOST"), (Transparent, "TRANSPARENT"), (0x00000080, "TOOLWINDOW"),
        (0x00000100, "WINDOWEDGE"), (Layered, "LAYERED"), (0x02000000, "COMPOSITED"), (0x08000000, "NOACTIVATE"),
    ];

    private readonly Window _panel;
    private readonly double _opacity;
    private readonly IntPtr _handle;
    private readonly long? _style;
    private bool _disposed;

    internal DragIslandLease(Window panel, bool captureMode)
    {
        _panel = panel;
        _opacity = panel.Opacity;
        panel.Opacity = LeasedOpacity;
        if (!captureMode) return;
        _handle = new WindowInteropHelper(panel).Handle;
        if (_handle == IntPtr.Zero) return;
        _style = GetWindowLongPtr(_handle, ExtendedStyleIndex).ToInt64();
        SetWindowLongPtr(_handle, ExtendedStyleIndex, new IntPtr(_style.Value | Transparent | Layered));
    }

    /// <summary>Dumps a window's extended style (<c>WS_EX_*</c>) for the proof log.</summary>
    internal static string GetStyles(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return "none";
        var style = GetWindowLongPtr(hwnd, ExtendedStyleIndex).ToInt64();
        var names = KnownStyles.Where(known => (style & known.Flag) != 0).Select(known => known.Name);
        return $"0x{style:X8} {string.Join('|', names)}".TrimEnd();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_style is { } style) SetWindowLongPtr(_handle, ExtendedStyleIndex, new IntPtr(style));
        _panel.Opacity = _opacity;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
}
