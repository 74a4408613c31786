using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrareTor.Rendering.Core;

namespace DrareTor.Studio.Services.Preview;

/// <summary>
/// Off-screen preview surface: draws a <see cref="RenderScene"/> with WPF drawing primitives into a bitmap of
/// <see cref="PixelWidth"/> x <see cref="PixelHeight"/> and encodes it as PNG. The scene keeps its proportions and
/// is centred. Nothing is shown on screen; it runs on the calling (Studio UI) thread.
/// </summary>
public sealed class WpfPreviewSurface : IPreviewSurface
{
    private DrawingVisual? _visual;

    public WpfPreviewSurface(int pixelWidth, int pixelHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
    }

    public int PixelWidth { get; }

    public int PixelHeight { get; }

    public Task PrepareAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Preparing again starts from an empty visual.
        _visual = new DrawingVisual();
        return Task.CompletedTask;
    }

    public Task ApplySceneAsync(RenderScene scene, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scene);
        cancellationToken.ThrowIfCancellationRequested();
        var visual = _visual ?? throw new InvalidOperationException("The preview surface was not prepared.");
        // RenderOpen replaces whatever the visual held. The using block closes the context, which
        // must happen before CaptureAsync renders the visual.
        using var context = visual.RenderOpen();
        DrawScene(context, scene);
        return Task.CompletedTask;
    }

    public Task<byte[]> CaptureAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var visual = _visual ?? throw new InvalidOperationException("The preview surface was not prepared.");
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly PixelWidth
        // x PixelHeight.
        var bitmap = new RenderTargetBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Task.FromResult(stream.ToArray());
    }

    public ValueTask DisposeAsync()
    {
        // After disposal, ApplySceneAsync and CaptureAsync throw InvalidOperationException.
        _visual = null;
        return ValueTask.CompletedTask;
    }

    private void DrawScene(DrawingContext context, RenderScene scene)
    {
        // A design side of 0 or less falls back to the pixel side, which makes the scale 1 on that
        // axis.
        var designWidth = scene.DesignWidth > 0 ? scene.DesignWidth : PixelWidth;
        var designHeight = scene.DesignHeight > 0 ? scene.DesignHeight : PixelHeight;
        var scale = Math.Min(PixelWidth / designWidth, PixelHeight / designHeight);
        // With 400x400 pixels and an 800x600 design, the scale is 0.5 and the scene draws at
        // 400x300, offset 50 from the top.
        context.PushTransform(new TranslateTransform((PixelWidth - (designWidth * scale)) / 2, (PixelHeight - (designHeight * scale)) / 2));
        context.PushTransform(new ScaleTransform(scale, scale));

        var frame = new Rect(0, 0, designWidth, designHeight);
        var background = GradientOf(scene) ?? BrushOf(scene.BackgroundColor);
        context.DrawRoundedRectangle(background, PenOf(scene.BorderColor, scene.BorderWidth), frame, scene.CornerRadius, scene.CornerRadius);
        // The clip is pushed after the frame is drawn, so the border is not clipped but every node
        // is cut to the rounded frame.
        context.PushClip(new RectangleGeometry(frame, scene.CornerRadius, scene.CornerRadius));
        foreach (var node in scene.Nodes)
        {
            DrawNode(context, node);
        }

        // These three pops undo the clip, the scale and the translation. The count must match the
        // pushes above.
        context.Pop();
        context.Pop();
        context.Pop();
    }

    private static void DrawNode(DrawingContext context, RenderNode node)
    {
        var properties = node.Properties;
        // A hidden node, or one with no area, draws nothing, and its text is skipped as well.
        if (properties?.GetValueOrDefault("visible") is false || node.Width <= 0 || node.Height <= 0)
            return;

        var bounds = new Rect(node.X, node.Y, node.Width, node.Height);
        // This counts the pushes so exactly that many are popped. Text is drawn inside the
        // rotation and opacity.
        var pushed = 0;
        if (NumberOf(properties, "rotation") is { } rotation and not 0d)
        {
            context.PushTransform(new RotateTransform(rotation, bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2)));
            pushed++;
        }

        // An opacity of 1 or more, or below 0, pushes nothing, so the node draws fully opaque.
        if (NumberOf(properties, "opacity") is { } opacity and >= 0d and < 1d)
        {
            context.PushOpacity(opacity);
            pushed++;
        }

        var fill = BrushOf(node.Fill, NumberOf(properties, "fillOpacity") ?? 1);
        var pen = PenOf(node.Stroke, NumberOf(properties, "strokeWidth") ?? 1, NumberOf(properties, "strokeOpacity") ?? 1);
        var center = new Point(bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2));
        switch (node.Kind)
        {
            case "Circle" or "Lamp" or "EventIndicator":
                context.DrawEllipse(fill, pen, center, bounds.Width / 2, bounds.Height / 2);
                break;
            case "Arc":
                context.DrawEllipse(null, pen, center, bounds.Width / 2, bounds.Height / 2);
                break;
            case "Line" or "Polyline" or "Polygon" or "Path" or "BezierPath" or "Triangle" or "Cross" or "Arrow":
                if (VectorGeometryOf(node, bounds) is { } geometry)
                {
                    var closed = node.Kind is "Polygon" or "Triangle" or "Cross" or "Arrow" || properties?.GetValueOrDefault("closed") is true;
                    // Line, Polyline and BezierPath are filled only when "closed" is true. Path is
                    // always filled.
                    context.DrawGeometry(closed || node.Kind is "Path" ? fill : null, pen, geometry);
                }

                break;
            default:
                // The corner radius is capped at half the shorter side. A 100x40 node with
                // cornerRadius 30 gets 20.
                var radius = Math.Min(NumberOf(properties, "cornerRadius") ?? 0, Math.Min(bounds.Width, bounds.Height) / 2);
                context.DrawRoundedRectangle(fill, pen, bounds, radius, radius);
                break;
        }

        DrawText(context, node, bounds);
        for (; pushed > 0; pushed--)
            context.Pop();
    }

    /// <summary>The node's value (with its unit) when the scene carries one, else its own text, laid out in its bounds.</summary>
    private static void DrawText(DrawingContext context, RenderNode node, Rect bounds)
    {
        var properties = node.Properties;
        // A DisplayValue of "21.5" with Unit "kW" shows "21.5 kW". A unit alone, with no value, is
        // never shown.
        var text = node.DisplayValue is { Length: > 0 } value
            ? node.Unit is { Length: > 0 } unit ? $"{value} {unit}" : value
            : node.Text;
        if (string.IsNullOrWhiteSpace(text))
            return;

        var typeface = new Typeface(
            new FontFamily(properties?.GetValueOrDefault("fontFamily") as string is { Length: > 0 } family ? family : "Segoe UI"),
            properties?.GetValueOrDefault("fontItalic") is true ? FontStyles.Italic : FontStyles.Normal,
            properties?.GetValueOrDefault("fontBold") is true ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            Math.Clamp(NumberOf(properties, "fontSize") ?? 16, 1, 512),
            BrushOf(properties?.GetValueOrDefault("textColor") as string, NumberOf(properties, "textOpacity") ?? 1) ?? Brushes.White,
            1.0)
        {
            MaxTextWidth = bounds.Width,
            MaxTextHeight = bounds.Height,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = (properties?.GetValueOrDefault("horizontalTextAlignment") as string) switch
            {
                "Left" => TextAlignment.Left,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Center,
            },
        };
        var top = (properties?.GetValueOrDefault("verticalTextAlignment") as string) switch
        {
            "Top" => bounds.Y,
            "Bottom" => bounds.Bottom - formatted.Height,
            _ => bounds.Y + ((bounds.Height - formatted.Height) / 2),
        };
        // Text taller than its bounds starts at the top edge rather than above it.
        context.DrawText(formatted, new Point(bounds.X, Math.Max(bounds.Y, top)));
    }

    /// <summary>A vector graphic's outline: its points or path data are in its path view box, stretched over the node's bounds.</summary>
    private static Geometry? VectorGeometryOf(RenderNode node, Rect bounds)
    {
        var properties = node.Properties;
        // These fixed shapes are given as fractions of the bounds and are returned without the
        // path view box.
        Geometry? geometry = node.Kind switch
        {
            "Triangle" => Polygon(bounds, (0.5, 0), (1, 1), (0, 1)),
            "Cross" => Polygon(bounds, (0.35, 0), (0.65, 0), (0.65, 0.35), (1, 0.35), (1, 0.65), (0.65, 0.65), (0.65, 1), (0.35, 1), (0.35, 0.65), (0, 0.65), (0, 0.35), (0.35, 0.35)),
            "Arrow" => Polygon(bounds, (0, 0.35), (0.6, 0.35), (0.6, 0), (1, 0.5), (0.6, 1), (0.6, 0.65), (0, 0.65)),
            _ => null,
        };
        if (geometry is not null)
            return geometry;

        if (node.Kind is "Path" or "BezierPath" && properties?.GetValueOrDefault("pathData") as string is { Length: > 0 } data)
        {
            try
            {
                // Path data that fails to parse gives no geometry, so the node draws only its
                // text.
                geometry = Geometry.Parse(data);
            }
            catch (FormatException)
            {
                return null;
            }
        }
        else
        {
            var points = PointsOf(properties?.GetValueOrDefault("points") as string);
            // Fewer than two points give no outline.
            if (points.Count < 2)
                return null;
            var figure = new PathFigure { StartPoint = points[0], IsClosed = node.Kind is "Polygon" || properties?.GetValueOrDefault("closed") is true };
            figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
            geometry = new PathGeometry([figure]);
        }

        var viewX = NumberOf(properties, "pathViewBoxX") ?? 0;
        var viewY = NumberOf(properties, "pathViewBoxY") ?? 0;
        // The view box defaults to 0,0 100x100. With bounds 10,20 200x50 the scales are 2 and 0.5,
        // so point (50,50) lands at (110,45).
        var viewWidth = NumberOf(properties, "pathViewBoxWidth") is double width and > 0d ? width : 100;
        var viewHeight = NumberOf(properties, "pathViewBoxHeight") is double height and > 0d ? height : 100;
        var scaleX = bounds.Width / viewWidth;
        var scaleY = bounds.Height / viewHeight;
        var group = new GeometryGroup
        {
            Transform = new MatrixTransform(scaleX, 0, 0, scaleY, bounds.X - (viewX * scaleX), bounds.Y - (viewY * scaleY)),
        };
        group.Children.Add(geometry);
        return group;
    }

    private static Geometry Polygon(Rect bounds, params (double X, double Y)[] corners)
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(bounds.X + (corners[0].X * bounds.Width), bounds.Y + (corners[0].Y * bounds.Height)),
            IsClosed = true,
        };
        figure.Segments.Add(new PolyLineSegment(
            corners.Skip(1).Select(corner => new Point(bounds.X + (corner.X * bounds.Width), bounds.Y + (corner.Y * bounds.Height))),
            true));
        return new PathGeometry([figure]);
    }

    /// <summary>"x,y x,y …" (commas or white space between the numbers).</summary>
    private static List<Point> PointsOf(string? text)
    {
        var points = new List<Point>();
        var numbers = (text ?? string.Empty).Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // A trailing unpaired number is dropped. A pair where either number fails to parse is
        // skipped whole. Because commas separate, "1,5" is two numbers.
        for (var index = 0; index + 1 < numbers.Length; index += 2)
        {
            if (double.TryParse(numbers[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(numbers[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                points.Add(new Point(x, y));
            }
        }

        return points;
    }

    private static Brush? GradientOf(RenderScene scene)
    {
        // A gradient needs both colours. When it applies, it replaces the background colour.
        if (ColorOf(scene.GradientStart) is not { } start || ColorOf(scene.GradientEnd) is not { } end)
            return null;
        var brush = new LinearGradientBrush(start, end, scene.GradientAngle);
        brush.Freeze();
        return brush;
    }

    private static Brush? BrushOf(string? color, double opacity = 1)
    {
        if (ColorOf(color) is not { } value)
            return null;
        var brush = new SolidColorBrush(value) { Opacity = Math.Clamp(opacity, 0, 1) };
        brush.Freeze();
        return brush;
    }

    private static Pen? PenOf(string? color, double thickness, double opacity = 1)
    {
        // A thickness of zero or less, or an unreadable colour, means no outline is drawn.
        if (thickness <= 0 || BrushOf(color, opacity) is not { } brush)
            return null;
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>A CSS-like colour WPF understands (#RGB, #RRGGBB, #AARRGGBB, a named colour); null for none or an unknown form.</summary>
    private static Color? ColorOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return ColorConverter.ConvertFromString(text.Trim()) as Color?;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only finite numeric values count. Strings such as "12", NaN and infinities give null, so
    /// callers fall back to their defaults.
    /// </summary>
    private static double? NumberOf(IReadOnlyDictionary<string, object?>? properties, string name) =>
        properties?.GetValueOrDefault(name) switch
        {
            double value when double.IsFinite(value) => value,
            float value when float.IsFinite(value) => value,
            int value => value,
            long value => value,
            decimal value => (double)value,
            _ => null,
        };
}
