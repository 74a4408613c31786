using System.Windows;
using System.Windows.Controls;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// An owned window of the floating-workspace proof, addressed to one canvas object. It floats over the
/// designer canvas, selects its object there through the session's <see cref="FloatingCanvasBridge"/>
/// and asks its owner for a transient popup over the canvas.
/// </summary>
internal sealed class FloatingObjectWindow : Window
{
    private readonly string _session;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    internal FloatingObjectWindow(Window owner, string session, string objectId)
    {
        Owner = owner;
        _session = session;
        ObjectId = objectId;
        Title = objectId;
        Width = 300;
        Height = 200;
        ShowInTaskbar = false;
        WindowThemeService.Attach(this, ThemeService.AmbientPreview);

        var select = new Button { Content = "Select on canvas", Margin = new Thickness(0, 0, 8, 0) };
        select.Click += (_, _) => SelectOnCanvas();
        var popup = new Button { Content = "Popup over canvas" };
        popup.Click += (_, _) => PopupRequested?.Invoke(this, EventArgs.Empty);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(select);
        actions.Children.Add(popup);
        var layout = new StackPanel { Margin = new Thickness(12) };
        layout.Children.Add(new TextBlock { Text = objectId, FontWeight = FontWeights.SemiBold });
        layout.Children.Add(actions);
        layout.Children.Add(_status);
        Content = layout;
    }

    internal string ObjectId { get; }
    internal bool IsClosed { get; private set; }

    /// <summary>Raised when the user asks for the proof's WPF popup over the canvas.</summary>
    internal event EventHandler? PopupRequested;

    private void SelectOnCanvas()
    {
        var bridge = FloatingCanvasBridge.Find(_session);
        if (bridge is null)
        {
            _status.Text = "The canvas of this session is gone.";
            return;
        }
        bridge.SelectObject(ObjectId);
        _status.Text = $"{ObjectId} selected on the canvas.";
    }

    protected override void OnClosed(EventArgs args)
    {
        IsClosed = true;
        base.OnClosed(args);
    }
}
