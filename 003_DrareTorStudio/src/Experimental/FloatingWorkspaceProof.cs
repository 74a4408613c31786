/*
 * Manages two floating object windows, "P-101" and "V-102", that belong to an owner window and a
 * RendererHost, along with one short-lived popup centred over the canvas. OpenAsync attaches a
 * bridge from the canvas once, using a session id unique to this instance, and then ShowWindows
 * creates each window or activates the one already open. A window's PopupRequested shows the
 * popup, and its Closed event removes it from the list. Owner state changes and deactivation close
 * only the popup, while the owner closing or the canvas unloading disposes everything.
 */
using DrareTor.Studio.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DrareTor.Studio.Experimental;

internal sealed class FloatingWorkspaceProof : IDisposable {
    private readonly Window _owner;
    private readonly RendererHost _canvas;
    /// <summary>
    /// Random GUID in "N" format (32 hex digits, no hyphens), passed both to the canvas bridge and
    /// to every window so they share one session.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N");
    private readonly List<FloatingObjectWindow> _windows = new();
    private FloatingCanvasBridge? _bridge;
    private Popup? _popup;

    internal bool IsDisposed { get; private set; }
    internal IReadOnlyList<FloatingObjectWindow> Windows => _windows;

    internal FloatingWorkspaceProof(Window owner, RendererHost canvas) {
        _owner = owner; _canvas = canvas;
        _owner.Closed += OwnerClosed; _owner.StateChanged += OwnerStateChanged; _owner.Deactivated += OwnerDeactivated;
        _canvas.Unloaded += CanvasUnloaded;
    }

    internal async Task OpenAsync() {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (_bridge is null) {
            // The await yields, so the owner may close or the canvas may unload in the meantime;
            // the check afterwards disposes the new bridge instead of keeping it on a disposed
            // instance.
            var attached = await _canvas.AttachFloatingProofAsync(_session);
            if (IsDisposed) {
                attached.Dispose();
                return;
            }
            _bridge = attached;
        }
        ShowWindows();
    }

    internal void ShowWindows() {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // A window already listed for an id is brought forward rather than opened again, so
        // repeated calls reuse it.
        foreach (var id in new[] { "P-101", "V-102" }) {
            var existing = _windows.FirstOrDefault(window => window.ObjectId == id);
            if (existing is not null) {
                existing.Activate();
                continue;
            }
            var window = new FloatingObjectWindow(_owner, _session, id);
            var work = SystemParameters.WorkArea;
            // Math.Max keeps the clamp's upper bound from falling below its lower bound when the
            // window is wider than the work area, since Math.Clamp throws in that case. Example:
            // owner Left 100 puts V-102 at 820, but a work area ending at 1000 with a window width
            // of 400 caps it at 600.
            window.Left = Math.Clamp(_owner.Left + (id == "P-101" ? 320 : 720), work.Left, Math.Max(work.Left, work.Right - window.Width));
            window.Top = Math.Clamp(_owner.Top + 130, work.Top, Math.Max(work.Top, work.Bottom - window.Height));
            // Subscribed before Show so a close or popup request from the new window is never
            // missed.
            window.Closed += ObjectClosed; window.PopupRequested += ShowPopup;
            _windows.Add(window); window.Show();
        }
    }

    private void ObjectClosed(object? sender, EventArgs args) {
        if (sender is not FloatingObjectWindow window) return;
        window.Closed -= ObjectClosed; window.PopupRequested -= ShowPopup;
        _windows.Remove(window);
        // Closing either object window also dismisses any open popup.
        ClosePopup();
    }

    private void ShowPopup(object? sender, EventArgs args) {
        // Only one popup exists at a time; StaysOpen false lets a click outside close it.
        ClosePopup();
        _popup = new Popup {
            PlacementTarget = _canvas, Placement = PlacementMode.Center, StaysOpen = false,
            Child = new Border { Background = Brushes.LightYellow, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), Padding = new Thickness(24), Child = new TextBlock {
                Text = "WPF Popup над WebView2\nКратковременная панель; щелчок снаружи закрывает.", Foreground = Brushes.Black } },
            IsOpen = true
        };
        // In ambient preview the fixed colours are swapped for dynamic resource references, so the
        // popup follows the theme brushes.
        if (Services.ThemeService.AmbientPreview && _popup.Child is Border proofChrome) {
            proofChrome.SetResourceReference(Border.BackgroundProperty, "IslandBackgroundBrush");
            proofChrome.SetResourceReference(Border.BorderBrushProperty, "IslandBorderBrush");
            proofChrome.CornerRadius = new CornerRadius(10);
            if (proofChrome.Child is TextBlock label)
                label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        }
    }

    private void ClosePopup() {
        if (_popup is null) return;
        _popup.IsOpen = false;
        // Dropping Child and PlacementTarget detaches the content and releases the canvas
        // reference from the discarded popup.
        _popup.Child = null;
        _popup.PlacementTarget = null;
        _popup = null;
    }

    private void OwnerStateChanged(object? sender, EventArgs args) => ClosePopup();
    private void OwnerDeactivated(object? sender, EventArgs args) => ClosePopup();
    private void OwnerClosed(object? sender, EventArgs args) => Dispose();
    private void CanvasUnloaded(object sender, RoutedEventArgs args) => Dispose();

    public void Dispose() {
        if (IsDisposed) return;
        // Set before teardown so a re-entrant Closed or Unloaded call returns early, and a pending
        // OpenAsync disposes its bridge.
        IsDisposed = true;
        _owner.Closed -= OwnerClosed; _owner.StateChanged -= OwnerStateChanged; _owner.Deactivated -= OwnerDeactivated;
        _canvas.Unloaded -= CanvasUnloaded;
        ClosePopup();
        _bridge?.Dispose(); _bridge = null;
        // Handlers are removed before Close so ObjectClosed does not run and edit _windows while
        // it is being walked; the snapshot and the final Clear cover the rest.
        foreach (var window in _windows.ToArray()) {
            window.Closed -= ObjectClosed; window.PopupRequested -= ShowPopup;
            if (!window.IsClosed) window.Close();
        }
        _windows.Clear();
    }
}
