/*
 * Defines the data model for scene elements. An abstract base node carries identity, geometry,
 * fill, stroke, text, blink, focus, binding and event settings, each with a default. Sealed node
 * kinds add their own fields on top of that base. SceneNodeGeometryConstraints looks at a node's
 * concrete type and font size to compute a minimum width and height, and Constrain raises a
 * requested size up to that floor.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// A node must get a nonblank id when it is built, and property initializers give every other
/// member a starting value, so a new node is usable without further setup.
/// </summary>
public abstract class SceneNode
{
    protected SceneNode(string id)
    {
        // Throws for a null, empty or whitespace-only id before anything is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        Id = id;
    }

    public string Id { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public int ZIndex { get; set; }

    public bool Locked { get; set; }

    public bool Visible { get; set; } = true;

    public NodeSemanticRole SemanticRole { get; set; } = NodeSemanticRole.None;

    /// <summary>
    /// Nodes start on the layer "default" until they are assigned to another one.
    /// </summary>
    public string LayerId { get; set; } = "default";

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    public string Tags { get; set; } = string.Empty;

    public string GroupId { get; set; } = string.Empty;

    public double Rotation { get; set; }

    public double ScaleX { get; set; } = 1;

    public double ScaleY { get; set; } = 1;

    public double Opacity { get; set; } = 1;

    public bool FillEnabled { get; set; } = true;

    public double FillOpacity { get; set; } = 1;

    public string Fill { get; set; } = "#263A5B";

    public string FillBinding { get; set; } = string.Empty;

    public bool StrokeEnabled { get; set; } = true;

    public double StrokeOpacity { get; set; } = 1;

    public string Stroke { get; set; } = "#6AA7FF";

    public string StrokeBinding { get; set; } = string.Empty;

    public double StrokeWidth { get; set; } = 2;

    public string StrokeDash { get; set; } = string.Empty;

    public NodeLineStyle LineStyle { get; set; } = NodeLineStyle.Solid;

    public double CornerRadius { get; set; } = 4;

    public string FontFamily { get; set; } = "Segoe UI";

    public double FontSize { get; set; } = 16;

    public bool FontBold { get; set; }

    public bool FontItalic { get; set; }

    public bool TextUnderline { get; set; }

    public NodeHorizontalAlignment HorizontalTextAlignment { get; set; } = NodeHorizontalAlignment.Center;

    public NodeVerticalAlignment VerticalTextAlignment { get; set; } = NodeVerticalAlignment.Center;

    public string TextColor { get; set; } = "#EEF1F8";

    public double TextOpacity { get; set; } = 1;

    public string TextColorBinding { get; set; } = string.Empty;

    public string ToolTip { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string VisibleBinding { get; set; } = string.Empty;

    public string EnabledBinding { get; set; } = string.Empty;
    public string BlinkBinding { get; set; } = string.Empty;
    public bool Blink { get; set; }
    public NodeBlinkScope BlinkScope { get; set; } = NodeBlinkScope.WholeElement;
    public string BlinkColor { get; set; } = "#F06A6A";
    public int BlinkDurationMs { get; set; } = 1000;

    public double DisabledOpacity { get; set; } = 0.55;

    public double ShadowSize { get; set; }

    public string ShadowColor { get; set; } = "#000000";

    public NodeCursor Cursor { get; set; } = NodeCursor.Default;

    public int TabIndex { get; set; }

    public bool IsTabStop { get; set; } = true;

    public bool ShowFocusOutline { get; set; }

    /// <summary>
    /// The property is get-only, so the list object itself can't be replaced and callers add or
    /// remove entries in place; each node starts with its own empty list.
    /// </summary>
    public IList<PropertyBindingDefinition> PropertyBindings { get; } = new List<PropertyBindingDefinition>();

    public IList<HmiEventHandlerDefinition> EventHandlers { get; } = new List<HmiEventHandlerDefinition>();

    /// <summary>
    /// Each concrete node type returns a fixed type tag; every type shown here returns a literal
    /// such as "Rectangle".
    /// </summary>
    public abstract string Kind { get; }
}

public static class SceneNodeGeometryConstraints
{
    /// <summary>
    /// The floor depends on the node's type, and kinds that show text scale it with font size.
    /// FontSize is clamped to the range 6–512 first, so tiny or huge values can't push the floor
    /// toward zero or out of bounds. Example: FontSize 16 gives textLine = ceil(31.6) = 32 and
    /// controlLine = ceil(39.6) = 40, so a ButtonNode needs at least 40×32. FontSize 3 is treated
    /// as 6, which gives textLine 19 and controlLine 24.
    /// </summary>
    public static (double Width, double Height) MinimumSize(SceneNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        var glyph = Math.Clamp(node.FontSize, 6, 512);
        var textLine = Math.Ceiling((glyph * 1.35) + 10);
        var controlLine = Math.Ceiling((glyph * 1.6) + 14);

        // Arms are tested in order and the first match wins. The ChoiceNode arm for ComboBox or
        // CheckBox must stay above the plain ChoiceNode arm, which catches every other choice
        // kind. Fixed-size kinds ignore font size, and any node type not listed gets 10×10.
        return node switch
        {
            VectorGraphicNode => (4, 4),
            RectangleNode or CircleNode or ImageNode => (8, 8),
            ComponentInstanceNode => (20, 20),
            NavigationMenuNode => (80, 40),
            ButtonNode => (Math.Max(32, controlLine), Math.Max(24, textLine)),
            TextNode => (Math.Max(18, glyph + 8), Math.Max(18, textLine)),
            InputNode => (Math.Max(48, controlLine), Math.Max(28, textLine + 4)),
            ChoiceNode { ChoiceKind: ChoiceKind.ComboBox or ChoiceKind.CheckBox } =>
                (Math.Max(42, controlLine), Math.Max(24, textLine)),
            ChoiceNode => (Math.Max(48, controlLine), Math.Max(28, textLine + 4)),
            TemporalNode => (Math.Max(56, controlLine * 1.5), Math.Max(28, textLine + 4)),
            SliderNode slider => SliderMinimum(slider.Orientation, slider.ThumbWidth),
            RangeSliderNode range => SliderMinimum(range.Orientation, range.ThumbWidth),
            ProgressNode progress => progress.Orientation == ComponentOrientation.Horizontal
                ? (48, Math.Max(18, textLine))
                : (Math.Max(18, textLine), 48),
            NeedleGaugeNode => (80, 72),
            GaugeNode => (80, 48),
            LampNode => (Math.Max(56, controlLine), Math.Max(36, textLine + 8)),
            DiscreteIndicatorNode or MultiStateIndicatorNode => (Math.Max(44, controlLine), Math.Max(28, textLine + 4)),
            ColorPickerNode => (72, Math.Max(30, textLine + 4)),
            EventIndicatorNode => (40, 40),
            _ => (10, 10)
        };
    }

    /// <summary>
    /// Each dimension is only ever raised to its minimum, never lowered or capped. For example, a
    /// ButtonNode at FontSize 16 asked for 20×50 becomes 40×50.
    /// </summary>
    public static (double Width, double Height) Constrain(SceneNode node, double width, double height)
    {
        var minimum = MinimumSize(node);
        return (Math.Max(minimum.Width, width), Math.Max(minimum.Height, height));
    }

    /// <summary>
    /// Thumb widths below 8 count as 8. Thickness is the thumb width plus 8, with a floor of 22;
    /// track length is twice the thumb width plus 16, with a floor of 56. Horizontal puts the track
    /// on the width, and any other orientation swaps the two. Example: thumb 30 gives 76×38
    /// horizontally or 38×76 vertically, while thumb 12 hits both floors and gives 56×22.
    /// </summary>
    private static (double Width, double Height) SliderMinimum(ComponentOrientation orientation, double thumbWidth)
    {
        var thickness = Math.Max(22, Math.Ceiling(Math.Max(8, thumbWidth) + 8));
        var track = Math.Max(56, Math.Ceiling(Math.Max(8, thumbWidth) * 2 + 16));
        return orientation == ComponentOrientation.Horizontal ? (track, thickness) : (thickness, track);
    }
}

/// <summary>
/// The primary constructor passes the id to the base, so the nonblank-id check applies here as
/// well.
/// </summary>
public sealed class RectangleNode(string id) : SceneNode(id)
{
    public override string Kind => "Rectangle";
}

public sealed class CircleNode(string id) : SceneNode(id)
{
    public override string Kind => "Circle";
}

/// <summary>
/// The value range defaults to 0 to 100.
/// </summary>
public sealed class GaugeNode(string id) : SceneNode(id)
{
    public override string Kind => "Gauge";

    public string Binding { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public double Minimum { get; set; }

    public double Maximum { get; set; } = 100;
}

public sealed class LampNode(string id) : SceneNode(id)
{
    public override string Kind => "Lamp";

    public string Binding { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;
}

public sealed class ButtonNode(string id) : SceneNode(id)
{
    public override string Kind => "Button";

    public string Text { get; set; } = string.Empty;

    public string Binding { get; set; } = string.Empty;

    public string Command { get; set; } = string.Empty;

    public ButtonActionType ActionType { get; set; } = ButtonActionType.None;

    public string ActionTarget { get; set; } = string.Empty;

    public string NormalImageAssetId { get; set; } = string.Empty;

    public string PressedImageAssetId { get; set; } = string.Empty;

    public string DisabledImageAssetId { get; set; } = string.Empty;

    /// <summary>
    /// This default is the same string used for MultiStateIndicatorNode.States.
    /// </summary>
    public string States { get; set; } = "0=0=#64748B;1=1=#35C77A";

    public string StateImages { get; set; } = string.Empty;

    public string NoDataImageAssetId { get; set; } = string.Empty;

    public string ImageStretch { get; set; } = "Uniform";
}

/// <summary>
/// Uses an explicit constructor so its body can switch StrokeEnabled off after the base
/// initializers have set it to true, which means text nodes start without a border.
/// </summary>
public sealed class TextNode : SceneNode
{
    public TextNode(string id) : base(id)
    {
        StrokeEnabled = false;
    }

    public override string Kind => "Text";

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the empty-string Binding on the other node kinds, this one is nullable, so code that
    /// reads it must handle null.
    /// </summary>
    public string? Binding { get; set; }

    public string ValueFormat { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public string EmptyText { get; set; } = "—";

    public string BadQualityText { get; set; } = "###";

    /// <summary>
    /// Stores nothing of its own: it reads and writes StrokeEnabled, so changing either property
    /// changes both.
    /// </summary>
    public bool BorderEnabled
    {
        get => StrokeEnabled;
        set => StrokeEnabled = value;
    }

    public TextOverflowMode TextOverflow { get; set; } = TextOverflowMode.Wrap;

    public MarqueeDirection MarqueeDirection { get; set; } = MarqueeDirection.Left;

    public double MarqueeSpeed { get; set; } = 40;

    public double MarqueeDelay { get; set; } = 1;
}

public sealed class DiscreteIndicatorNode(string id) : SceneNode(id)
{
    public override string Kind => "DiscreteIndicator";

    public string Binding { get; set; } = string.Empty;

    public string OnText { get; set; } = "1";

    public string OffText { get; set; } = "0";

    public string NoDataText { get; set; } = "—";

    public string OnColor { get; set; } = "#35C77A";

    public string OffColor { get; set; } = "#64748B";

    public string NoDataColor { get; set; } = "#F06A6A";

    public bool Inverted { get; set; }

    public string OnImageAssetId { get; set; } = string.Empty;

    public string OffImageAssetId { get; set; } = string.Empty;

    public string NoDataImageAssetId { get; set; } = string.Empty;

    public string ImageStretch { get; set; } = "Uniform";
}

public sealed class MultiStateIndicatorNode(string id) : SceneNode(id)
{
    public override string Kind => "MultiStateIndicator";

    public string Binding { get; set; } = string.Empty;

    /// <summary>
    /// This default matches ButtonNode.States, so both kinds start with the same two entries.
    /// </summary>
    public string States { get; set; } = "0=0=#64748B;1=1=#35C77A";

    public string NoDataText { get; set; } = "—";

    public string NoDataColor { get; set; } = "#F06A6A";

    public string StateImages { get; set; } = string.Empty;

    public string NoDataImageAssetId { get; set; } = string.Empty;

    public string ImageStretch { get; set; } = "Uniform";
}
