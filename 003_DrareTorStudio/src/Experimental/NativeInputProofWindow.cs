#if DEBUG
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DrareTor.ProjectModel;
using DrareTor.Studio.Controls;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.Experimental;

internal sealed class NativeInputProofWindow : Window
{
    internal const string Flag = "--drag-islands-native-proof";

    private readonly RendererHost _canvas = new();
    private readonly ComboBox _mode = new()
    {
        ItemsSource = new[] { "Baseline", "Opacity only", "Transparent style + capture (EXPERIMENT)" },
        SelectedIndex = 0,
        Width = 290
    };
    private readonly TextBlock _status = new() { Text = "Initializing real WebView2…", TextWrapping = TextWrapping.Wrap };
    private readonly DragIslandCoordinator _coordinator = new();
    private readonly List<IslandWindow> _panels = new();
    private readonly string _context = Guid.NewGuid().ToString("N");
    private readonly string _log;
    private readonly DispatcherTimer _watchdog = new() { Interval = TimeSpan.FromSeconds(3) };
    private bool _closed;

    internal NativeInputProofWindow()
    {
        Title = "DrareTor — Native Input Proof (isolated)";
        Width = 1150;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        string installDirectory = Path.GetDirectoryName(Path.GetDirectoryName(FloatingProofPaths.SettingsDirectory))!;
        string directory = Path.Combine(installDirectory, ".stage2", "native-input-proof");
        Directory.CreateDirectory(directory);
        _log = Path.Combine(directory, $"proof-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");

        DockPanel root = new();
        StackPanel tools = new()
        {
            Margin = new Thickness(12),
            Orientation = Orientation.Horizontal
        };
        tools.Children.Add(_mode);
        Button resetButton = new() { Content = "Reset scene", Margin = new Thickness(10, 0, 10, 0) };
        resetButton.Click += (_, _) =>
        {
            Cleanup();
            SetScene();
        };
        tools.Children.Add(resetButton);
        tools.Children.Add(new TextBlock { Text = "Drag P-101 beneath the two owned windows. Esc cancels.", VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        DockPanel.SetDock(_status, Dock.Bottom);
        _status.Margin = new Thickness(12);
        root.Children.Add(_status);
        root.Children.Add(_canvas);
        Content = root;

        _mode.SelectionChanged += async (_, _) =>
        {
            Cleanup();
            await _canvas.SetNativeProofCaptureAsync(_mode.SelectedIndex == 2);
        };
        Loaded += LoadedProof;
        Deactivated += DeactivatedProof;
        StateChanged += DeactivatedProof;
        _canvas.Unloaded += CanvasUnloaded;
        _watchdog.Tick += Watchdog;
        SetScene();
    }

    private void SetScene()
    {
        ScreenDefinition screen = new("native-proof", "Native proof", 1100, 620);
        screen.Nodes.Add(new RectangleNode("P-101")
        {
            Name = "P-101",
            X = 100,
            Y = 160,
            Width = 130,
            Height = 90
        });
        _canvas.Screen = screen;
    }

    private async void LoadedProof(object sender, RoutedEventArgs args)
    {
        try
        {
            await _canvas.AttachNativeInputProofAsync(Receive);
            if (_closed)
            {
                return;
            }
            foreach (int offset in new[] { 400, 680 })
            {
                IslandWindow panel = new()
                {
                    Owner = this,
                    Title = offset == 400 ? "Floating — proof" : "Pinned Floating — proof",
                    Width = 250,
                    Height = 280,
                    Left = Left + offset,
                    Top = Top + 220,
                    ShowInTaskbar = false,
                    IsWorkspaceTool = true,
                    IsToolPinned = offset == 680,
                    Content = new TextBox
                    {
                        Text = "Normal input must return after drag.\nClick and type here after pointerup / Escape.",
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                panel.Closed += (_, _) =>
                {
                    _coordinator.Remove(panel);
                    _panels.Remove(panel);
                };
                _panels.Add(panel);
                panel.Show();
            }
            Activate();
        }
        catch (Exception ex)
        {
            Cleanup();
            _status.Text = ex.ToString();
            Log(new { type = "initializationFailure", error = ex.Message });
        }
    }

    private void Receive(JsonElement message)
    {
        if (_closed)
        {
            return;
        }
        try
        {
            string kind = message.GetProperty("kind").GetString() ?? "";
            GetCursorPos(out NativePoint cursor);
            IntPtr under = WindowFromPoint(cursor);
            GetWindowThreadProcessId(under, out uint processId);
            Log(new
            {
                message,
                cursor = new { cursor.X, cursor.Y },
                underWindow = under.ToInt64(),
                processId,
                capture = GetCapture().ToInt64(),
                mode = _mode.SelectedIndex,
                panelStyles = _panels.Select(p => DragIslandLease.GetStyles(new WindowInteropHelper(p).Handle)).ToArray()
            });
            _status.Text = $"{kind} · capture={message.GetProperty("captured")} · HWND under cursor={under} · log: {_log}";

            if (kind == "begin")
            {
                _coordinator.Begin(_context);
            }
            if (kind is "begin" or "move" or "capture")
            {
                _watchdog.Stop();
                _watchdog.Start();
            }
            if (kind is "begin" or "move" or "capture" && _mode.SelectedIndex > 0 &&
                message.GetProperty("trusted").GetBoolean() &&
                (_mode.SelectedIndex == 1 || message.GetProperty("captureConfirmed").GetBoolean()) &&
                message.GetProperty("bounds") is JsonElement bounds &&
                bounds.ValueKind == JsonValueKind.Object)
            {
                // Browser DOM/viewport scale → raw Win32 → WPF DIPs.
                Point view = _canvas.Browser.PointToScreen(new Point(0, 0));
                DpiScale dpi = VisualTreeHelper.GetDpi(_canvas.Browser);
                Rect native = new(
                    bounds.GetProperty("x").GetDouble(),
                    bounds.GetProperty("y").GetDouble(),
                    bounds.GetProperty("width").GetDouble(),
                    bounds.GetProperty("height").GetDouble());
                Rect drag = NativeProofCoordinates.ToScreen(
                    native,
                    new Size(message.GetProperty("viewportWidth").GetDouble(), message.GetProperty("viewportHeight").GetDouble()),
                    new Size(_canvas.Browser.ActualWidth, _canvas.Browser.ActualHeight),
                    view,
                    dpi.DpiScaleX,
                    dpi.DpiScaleY);
                _coordinator.Update(_context, drag, _panels.Select(p => (
                    (object)p,
                    p.IsToolPinned ? WorkspacePanelState.PinnedFloating : WorkspacePanelState.Floating,
                    WorkspacePlacement.WindowRect(p),
                    new Func<IDisposable>(() => new DragIslandLease(p, _mode.SelectedIndex == 2)))));
            }

            if (kind is not ("begin" or "move" or "capture" or "ready"))
            {
                Cleanup();
            }
        }
        catch (Exception ex)
        {
            Cleanup();
            _status.Text = ex.Message;
            Log(new { type = "handlerFailure", message = ex.Message });
        }
    }

    private void Log(object message) =>
        File.AppendAllText(_log, JsonSerializer.Serialize(new { DateTimeOffset.UtcNow, message }) + Environment.NewLine);

    private void Cleanup()
    {
        _watchdog.Stop();
        try
        {
            _coordinator.Dispose();
        }
        catch (Exception ex)
        {
            _status.Text = "Cleanup failure: " + ex.Message;
        }
        try
        {
            Log(new
            {
                type = "cleanup",
                leaseCount = _coordinator.LeaseCount,
                panels = _panels.Select(p => new { opacity = p.Opacity, style = DragIslandLease.GetStyles(new WindowInteropHelper(p).Handle) }).ToArray()
            });
        }
        catch (Exception ex)
        {
            _status.Text = "Diagnostic log failure: " + ex.Message;
        }
    }

    private void CanvasUnloaded(object sender, RoutedEventArgs args) => Cleanup();

    private void Watchdog(object? sender, EventArgs args)
    {
        Cleanup();
        _canvas.SetNativeProofCaptureAsync(_mode.SelectedIndex == 2);
        Log(new { type = "watchdogCleanup" });
    }

    private void DeactivatedProof(object? sender, EventArgs args)
    {
        Cleanup();
        _canvas.SetNativeProofCaptureAsync(_mode.SelectedIndex == 2);
    }

    protected override void OnClosed(EventArgs args)
    {
        _closed = true;
        Loaded -= LoadedProof;
        Deactivated -= DeactivatedProof;
        StateChanged -= DeactivatedProof;
        _canvas.Unloaded -= CanvasUnloaded;
        _watchdog.Tick -= Watchdog;
        Cleanup();
        foreach (IslandWindow panel in _panels.ToArray())
        {
            panel.Close();
        }
        base.OnClosed(args);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(NativePoint point);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
    [DllImport("user32.dll")] private static extern IntPtr GetCapture();
}
#endif
