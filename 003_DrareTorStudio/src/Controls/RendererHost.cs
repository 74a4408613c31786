/*
 * Rebuilds a canvas of plain bordered boxes from a projected scene whenever the screen, render
 * version or selection changes, discarding every element on each render. Mouse down on a box
 * selects its node and begins a drag that moves only the box. Mouse up rounds the offset and
 * applies it to the model, through the document's undoable Edit when a document is attached.
 * Palette drops insert nodes and project-tag drops set a node's Binding, both only with a
 * document. An optional proof receiver gets a JSON message for each drag step.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;
using DrareTor.Studio.Experimental;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Controls;

/// <summary>
/// The designer surface of an open screen. It draws the scene <see cref="RenderSceneProjector"/> makes of the screen
/// on a WPF canvas, selects and moves nodes (each move one undo step of the document), inserts dropped palette items,
/// binds a dropped project tag to the node under it and raises <see cref="ObjectPropertiesRequestedEvent"/> on a
/// double click. Its data context is the <see cref="DocumentViewModel"/>; <see cref="Screen"/> shows a screen without one.
/// </summary>
public sealed class RendererHost : Border
{
    /// <summary>Data format of a dragged project tag; the value is the tag id.</summary>
    public const string ProjectTagFormat = "DrareTor.ProjectTag";

    /// <summary>
    /// Bubbles, so a window above this host can handle requests raised from any surface it
    /// contains.
    /// </summary>
    public static readonly RoutedEvent ObjectPropertiesRequestedEvent = EventManager.RegisterRoutedEvent(
        "ObjectPropertiesRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RendererHost));

    private static readonly RenderSceneProjector Projector = new();
    /// <summary>
    /// AllowDrop lets the canvas receive palette and tag drops; ClipToBounds keeps dragged boxes
    /// from drawing outside the design area.
    /// </summary>
    private readonly Canvas _surface = new() { ClipToBounds = true, AllowDrop = true };
    /// <summary>
    /// Screen set directly; used only while no document is attached.
    /// </summary>
    private ScreenDefinition? _screen;
    private DocumentViewModel? _document;
    /// <summary>
    /// Selection used only while no document is attached; with a document the selection lives in
    /// its SelectedNodeId.
    /// </summary>
    private string? _selectedId;
    private FrameworkElement? _dragged;
    /// <summary>
    /// Pointer position on the surface when the drag began.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Canvas position of the dragged box when the drag began; the drop offset is measured from it.
    /// </summary>
    private Point _dragOrigin;
    private Action<JsonElement>? _proofReceiver;
    /// <summary>
    /// When true, a drag captures the mouse even though a proof receiver is attached.
    /// </summary>
    private bool _proofCapture;

    public RendererHost()
    {
        Child = _surface;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        // A transparent rather than null background makes empty parts of the canvas hit-testable,
        // so mouse moves, mouse-up and drops anywhere on it are seen.
        _surface.Background = Brushes.Transparent;
        _surface.DragOver += SurfaceDragOver;
        _surface.Drop += SurfaceDrop;
        _surface.MouseMove += SurfaceMouseMove;
        _surface.MouseLeftButtonUp += SurfaceMouseUp;
        // Loaded and Unloaded pair with this so the document's event stops referencing the host
        // while it is out of the tree and is resubscribed when it returns.
        DataContextChanged += (_, _) => AttachDocument(DataContext as DocumentViewModel);
        Unloaded += (_, _) => AttachDocument(null);
        Loaded += (_, _) => AttachDocument(DataContext as DocumentViewModel);
    }

    public event RoutedEventHandler ObjectPropertiesRequested
    {
        add => AddHandler(ObjectPropertiesRequestedEvent, value);
        remove => RemoveHandler(ObjectPropertiesRequestedEvent, value);
    }

    /// <summary>The screen drawn when no document is the data context.</summary>
    public ScreenDefinition? Screen
    {
        // The document's screen wins, so a screen set directly is shown only while no document is
        // attached.
        get => _document?.Screen ?? _screen;
        set { _screen = value; Render(); }
    }

    /// <summary>The drawing surface (the element the scene's coordinates are relative to).</summary>
    public FrameworkElement Browser => _surface;

    /// <summary>Drag data of a project tag that the designer surface and the object windows accept.</summary>
    public static DataObject CreateProjectTagDragData(string tagId)
    {
        var data = new DataObject(ProjectTagFormat, tagId);
        // The plain-text copy lets targets that accept only text receive the tag id too.
        data.SetText(tagId);
        return data;
    }

    /// <summary>Lets the floating object windows of a proof session select their object on this surface.</summary>
    public Task<FloatingCanvasBridge> AttachFloatingProofAsync(string session) =>
        Task.FromResult(new FloatingCanvasBridge(session, Select));

    /// <summary>Reports every pointer step of a node drag to <paramref name="receive"/> as a JSON message.</summary>
    public Task AttachNativeInputProofAsync(Action<JsonElement> receive)
    {
        _proofReceiver = receive;
        return Task.CompletedTask;
    }

    /// <summary>Whether a node drag captures the mouse.</summary>
    public Task SetNativeProofCaptureAsync(bool capture)
    {
        _proofCapture = capture;
        return Task.CompletedTask;
    }

    private void AttachDocument(DocumentViewModel? document)
    {
        // Attaching the same document again is ignored, so Loaded after DataContextChanged does
        // not subscribe twice.
        if (ReferenceEquals(document, _document)) return;
        if (_document is not null) _document.PropertyChanged -= DocumentChanged;
        _document = document;
        if (_document is not null) _document.PropertyChanged += DocumentChanged;
        Render();
    }

    private void DocumentChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null property name signals that everything changed, so it also triggers a render.
        if (args.PropertyName is nameof(DocumentViewModel.RenderVersion) or nameof(DocumentViewModel.SelectedNodeId) or null)
            Render();
    }

    private void Select(string nodeId)
    {
        // With a document, setting the selection raises PropertyChanged and DocumentChanged
        // renders; without one, the render happens here.
        if (_document is not null) _document.SelectedNodeId = nodeId;
        else { _selectedId = nodeId; Render(); }
    }

    private void Render()
    {
        // Every render starts from an empty canvas, which drops all boxes along with their mouse
        // handlers.
        _surface.Children.Clear();
        var screen = Screen;
        if (screen is null) return;
        var scene = Projector.Project(screen, componentLibrary: _document?.Components);
        _surface.Width = scene.DesignWidth;
        _surface.Height = scene.DesignHeight;
        _surface.Background = ParseBrush(scene.BackgroundColor) ?? Brushes.Transparent;
        var selected = _document?.SelectedNodeId ?? _selectedId;
        foreach (var node in scene.Nodes)
        {
            var id = node.OwnerId ?? node.Id;
            // When a node has an OwnerId the box is tagged with that instead, so selecting or
            // moving such a box acts on the owner; sizes below 1 are raised to 1 so every node
            // still gets a clickable box.
            var element = new Border
            {
                Width = Math.Max(1, node.Width),
                Height = Math.Max(1, node.Height),
                Background = ParseBrush(node.Fill) ?? Brushes.Transparent,
                BorderBrush = id == selected ? Brushes.DodgerBlue : ParseBrush(node.Stroke) ?? Brushes.Transparent,
                BorderThickness = new Thickness(id == selected ? 2 : 1),
                Tag = id,
                ToolTip = node.Binding is { Length: > 0 } binding ? node.Kind + " · " + binding : node.Kind,
                Child = new TextBlock
                {
                    Text = node.Text is { Length: > 0 } ? node.Text : node.DisplayValue,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false,
                },
            };
            Canvas.SetLeft(element, node.X);
            Canvas.SetTop(element, node.Y);
            // Z order comes from the scene, so overlapping boxes stack as projected.
            Panel.SetZIndex(element, node.ZIndex);
            element.MouseLeftButtonDown += NodeMouseDown;
            _surface.Children.Add(element);
        }
    }

    private void NodeMouseDown(object sender, MouseButtonEventArgs args)
    {
        if (sender is not FrameworkElement { Tag: string id } element) return;
        // Marking the press handled keeps it from also reaching the canvas.
        args.Handled = true;
        // The second press of a double click opens the properties request instead of starting a
        // drag.
        if (args.ClickCount == 2)
        {
            RaiseEvent(new ObjectPropertiesRequestEventArgs(ObjectPropertiesRequestedEvent, this, id, ScreenBounds(element)));
            return;
        }
        Select(id);
        // Selecting re-renders the surface: drag the element that now stands for the node.
        _dragged = _surface.Children.OfType<FrameworkElement>().FirstOrDefault(item => Equals(item.Tag, id));
        // FirstOrDefault takes the first box with this tag, so among boxes sharing an owner id the
        // first one moves; no match leaves no drag.
        if (_dragged is null) return;
        _dragStart = args.GetPosition(_surface);
        _dragOrigin = new Point(Canvas.GetLeft(_dragged), Canvas.GetTop(_dragged));
        // Without a proof receiver the surface always captures the mouse; with one, only when
        // capture was switched on.
        if (_proofCapture || _proofReceiver is null) _surface.CaptureMouse();
        Report("begin", _dragOrigin);
    }

    private void SurfaceMouseMove(object sender, MouseEventArgs args)
    {
        if (_dragged is null || args.LeftButton != MouseButtonState.Pressed) return;
        // Example: a box at (100, 40) pressed at (110, 50) with the pointer now at (135.4, 62)
        // gets offset (25.4, 12) and is drawn at (125.4, 52); the model is not touched until mouse
        // up.
        var offset = args.GetPosition(_surface) - _dragStart;
        var position = new Point(_dragOrigin.X + offset.X, _dragOrigin.Y + offset.Y);
        Canvas.SetLeft(_dragged, position.X);
        Canvas.SetTop(_dragged, position.Y);
        Report("move", position);
    }

    private void SurfaceMouseUp(object sender, MouseButtonEventArgs args)
    {
        if (_dragged is not { Tag: string id } dragged) return;
        _dragged = null;
        _surface.ReleaseMouseCapture();
        // The offset is rounded to whole units with Math.Round's default to-even rule: 25.4
        // becomes 25 and 2.5 becomes 2.
        var dx = Math.Round(Canvas.GetLeft(dragged) - _dragOrigin.X);
        var dy = Math.Round(Canvas.GetTop(dragged) - _dragOrigin.Y);
        Report("end", new Point(_dragOrigin.X + dx, _dragOrigin.Y + dy));
        // A click without movement, or a movement that rounds to zero on both axes, changes
        // nothing in the model.
        if (dx == 0 && dy == 0) return;
        if (_document is not null)
        {
            // When Edit reports failure the canvas is rebuilt, which returns the box to the
            // model's position.
            if (!_document.Edit("Move " + id, screen => Move(screen, id, dx, dy))) Render();
        }
        else if (_screen is not null)
        {
            // Without a document the move is applied directly and has no undo step.
            Move(_screen, id, dx, dy);
            Render();
        }
    }

    private static void Move(ScreenDefinition screen, string id, double dx, double dy)
    {
        // Missing and locked nodes are left where they are.
        if (screen.FindNode(id) is not { Locked: false } node) return;
        node.X += dx;
        node.Y += dy;
    }

    private void SurfaceDragOver(object sender, DragEventArgs args)
    {
        // Copy is offered only with a document and a palette or tag payload; None tells the drag
        // source the drop is refused.
        args.Effects = _document is not null &&
            (args.Data.GetDataPresent(PaletteListBox.DragFormat) || args.Data.GetDataPresent(ProjectTagFormat))
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        args.Handled = true;
    }

    private void SurfaceDrop(object sender, DragEventArgs args)
    {
        if (_document is null) return;
        var point = args.GetPosition(_surface);
        args.Handled = true;
        // A palette payload takes precedence; its rounded drop point becomes the insertion
        // position, and a rejected insertion shows the document's error text.
        if (args.Data.GetData(PaletteListBox.DragFormat) is string kind)
        {
            if (!_document.InsertNode(new NodeInsertionRequest(kind, Math.Round(point.X), Math.Round(point.Y)), out var error))
                MessageBox.Show(Window.GetWindow(this), error);
            return;
        }
        // A tag drop binds only when it lands on a node box; a drop on the empty canvas does
        // nothing.
        if (args.Data.GetData(ProjectTagFormat) is string tagId &&
            (args.OriginalSource as DependencyObject) is { } target &&
            FindNodeElement(target) is { Tag: string nodeId })
        {
            BindTag(nodeId, tagId);
        }
    }

    // A dropped tag becomes the node's Binding (the value it shows or writes), as one undo step.
    private void BindTag(string nodeId, string tagId)
    {
        var document = _document!;
        // Tag ids the document does not define are ignored without a message.
        if (document.TagDefinitions.All(tag => tag.Id != tagId)) return;
        // A public writable string property named Binding is looked up by reflection, so any node
        // type that has one accepts tags; other types get a message instead.
        var property = document.Screen.FindNode(nodeId)?.GetType().GetProperty("Binding");
        if (property is null || property.PropertyType != typeof(string) || !property.CanWrite)
        {
            MessageBox.Show(Window.GetWindow(this), LocalizationService.Get("ObjectWindowSourceType"));
            return;
        }
        // The setter runs on the node looked up again by id within the screen that Edit passes in.
        document.Edit("Bind " + nodeId, screen => property.SetValue(screen.FindNode(nodeId), tagId));
    }

    private FrameworkElement? FindNodeElement(DependencyObject element)
    {
        // Walks up from the hit element, stopping at the surface, to the first element tagged with
        // an id whose parent is the canvas, which is a box Render created.
        for (var current = element; current is not null && !ReferenceEquals(current, _surface); current = VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement { Tag: string } node && ReferenceEquals(VisualTreeHelper.GetParent(node), _surface)) return node;
        return null;
    }

    private static Rect? ScreenBounds(FrameworkElement element)
    {
        // PointToScreen throws for a visual without a presentation source, so an element not shown
        // in a window yields no bounds.
        if (PresentationSource.FromVisual(element) is null) return null;
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new Rect(topLeft, bottomRight);
    }

    private void Report(string kind, Point position)
    {
        // && binds tighter than ||, so nothing is sent without a receiver, and without an active
        // drag only the end message is sent.
        if (_proofReceiver is null || _dragged is null && kind != "end") return;
        // For the end message _dragged is already cleared, so its bounds report zero width and
        // height.
        var message = JsonSerializer.SerializeToElement(new
        {
            kind,
            x = position.X,
            y = position.Y,
            width = _surface.ActualWidth,
            height = _surface.ActualHeight,
            viewportWidth = ActualWidth,
            viewportHeight = ActualHeight,
            bounds = new { x = position.X, y = position.Y, width = _dragged?.ActualWidth ?? 0, height = _dragged?.ActualHeight ?? 0 },
            captured = _surface.IsMouseCaptured,
            captureConfirmed = _surface.IsMouseCaptured,
            trusted = true,
        });
        _proofReceiver(message);
    }

    private static Brush? ParseBrush(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        // An unparseable colour yields null, which callers replace with a transparent brush.
        try { return new BrushConverter().ConvertFromString(color) as Brush; }
        catch (FormatException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
