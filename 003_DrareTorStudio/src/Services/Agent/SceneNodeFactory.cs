/*
 * Turns a node kind name into a new node of the matching SceneNode subtype, under an id that does
 * not clash with the ids the caller passes in. NextId derives a lowercase id stem from the kind
 * and adds a numeric suffix until the id is free. TryCreate checks the chosen id, then maps the
 * trimmed, case-sensitive kind name to a constructor. ApplyDefaultGeometry is a separate step that
 * sizes a node by its runtime type. The class keeps no state, so each call checks only the ids it
 * is given.
 */
using System.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Builds freshly-addressed <see cref="SceneNode"/> instances of a named kind, and assigns a node's
/// default size.
/// </summary>
public static class SceneNodeFactory
{
    /// <summary>Kinds this seam can construct today, in stable order.</summary>
    public static IReadOnlyList<string> SupportedKinds { get; } =
    [
        "Text", "Rectangle", "Circle", "Gauge", "Lamp", "Button", "DiscreteIndicator", "MultiStateIndicator", "Image",
        "Line", "BezierPath", "Arc", "Polyline", "Polygon", "Triangle", "Cross",
        "NumericInput", "TextInput", "PasswordInput",
        "ToggleButton", "RadioButton", "CheckBox",
        "ComboBox", "Clock", "DateTime", "Time", "Interval",
        "HorizontalSlider", "VerticalSlider",
        "HorizontalRangeSlider", "VerticalRangeSlider",
        "HorizontalProgress", "VerticalProgress",
        "NeedleGauge", "AlarmGauge", "ColorPicker", "EventIndicator", "ComponentInstance",
        "Slider", "Progress",
    ];

    /// <summary>A fresh, screen-unique node id derived from <paramref name="kind"/>.</summary>
    public static string NextId(string kind, IEnumerable<string> existingIds)
    {
        // Ids are compared ordinally, so "Lamp" and "lamp" count as different ids.
        var taken = existingIds.ToHashSet(StringComparer.Ordinal);
        // Lowercases the kind and replaces every character that is not an ASCII letter, digit, '-'
        // or '_' with '_', then trims underscores from both ends. For example, "Multi State!"
        // becomes "multi_state_" and then "multi_state".
        var stem = new string((kind ?? string.Empty).ToLowerInvariant()
            .Select(character => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_' ? character : '_')
            .ToArray()).Trim('_');
        if (string.IsNullOrWhiteSpace(stem) || char.IsAsciiDigit(stem[0]))
        {
            // An empty stem (null kind or "!!") becomes "node", and a stem starting with a digit,
            // such as "3d", becomes "node_3d". TrimEnd drops the joining underscore when the stem
            // was empty.
            stem = ("node_" + stem).TrimEnd('_');
        }

        if (!taken.Contains(stem))
        {
            return stem;
        }

        // Suffixes start at 2, so the first duplicate is "lamp_2". With {"lamp", "lamp_2"} taken,
        // the result is "lamp_3". The loop ends because the taken set is finite.
        for (var suffix = 2; ; suffix++)
        {
            var candidate = stem + "_" + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>True when <paramref name="kind"/> is a node kind this seam can construct.</summary>
    public static bool IsSupported(string kind) => SupportedKinds.Contains(kind?.Trim() ?? string.Empty, StringComparer.Ordinal);

    /// <summary>
    /// NextId checks the same ids with the same ordinal comparison that TryCreate uses, so with
    /// these ids this overload fails only for an unsupported kind.
    /// </summary>
    public static bool TryCreate(string kind, IEnumerable<string> existingIds, out SceneNode? node, out string error)
        => TryCreate(kind, existingIds, NextId(kind, existingIds), out node, out error);

    public static bool TryCreate(string kind, IEnumerable<string> existingIds, string id, out SceneNode? node, out string error)
    {
        node = null;
        error = string.Empty;
        // The id is checked before the kind, so a clashing id is reported even for an unsupported
        // kind, and node stays null.
        if (existingIds.Contains(id, StringComparer.Ordinal))
        {
            error = $"Node id '{id}' is already used on this screen.";
            return false;
        }

        // The kind is trimmed but matched case-sensitively, like IsSupported. "Slider" and
        // "Progress" build the same horizontal nodes as "HorizontalSlider" and
        // "HorizontalProgress".
        node = (kind?.Trim() ?? string.Empty) switch
        {
            "Text" => new TextNode(id),
            "Rectangle" => new RectangleNode(id),
            "Circle" => new CircleNode(id),
            "Gauge" => new GaugeNode(id),
            "Lamp" => new LampNode(id),
            "Button" => new ButtonNode(id),
            "DiscreteIndicator" => new DiscreteIndicatorNode(id),
            "MultiStateIndicator" => new MultiStateIndicatorNode(id),
            "Image" => new ImageNode(id),
            "Line" => new VectorGraphicNode(id, VectorGraphicKind.Line),
            "BezierPath" => new VectorGraphicNode(id, VectorGraphicKind.BezierPath),
            "Arc" => new VectorGraphicNode(id, VectorGraphicKind.Arc),
            "Polyline" => new VectorGraphicNode(id, VectorGraphicKind.Polyline),
            "Polygon" => new VectorGraphicNode(id, VectorGraphicKind.Polygon),
            "Triangle" => new VectorGraphicNode(id, VectorGraphicKind.Triangle),
            "Cross" => new VectorGraphicNode(id, VectorGraphicKind.Cross),
            "NumericInput" => new InputNode(id, InputKind.NumericInput),
            "TextInput" => new InputNode(id, InputKind.TextInput),
            "PasswordInput" => new InputNode(id, InputKind.PasswordInput),
            "ToggleButton" => new ChoiceNode(id, ChoiceKind.ToggleButton),
            "RadioButton" => new ChoiceNode(id, ChoiceKind.RadioButton),
            "CheckBox" => new ChoiceNode(id, ChoiceKind.CheckBox),
            "ComboBox" => new ChoiceNode(id, ChoiceKind.ComboBox),
            "Clock" => new TemporalNode(id, TemporalKind.Clock),
            "DateTime" => new TemporalNode(id, TemporalKind.DateTime),
            "Time" => new TemporalNode(id, TemporalKind.Time),
            "Interval" => new TemporalNode(id, TemporalKind.Interval),
            "Slider" or "HorizontalSlider" => new SliderNode(id, ComponentOrientation.Horizontal),
            "VerticalSlider" => new SliderNode(id, ComponentOrientation.Vertical),
            "HorizontalRangeSlider" => new RangeSliderNode(id, ComponentOrientation.Horizontal),
            "VerticalRangeSlider" => new RangeSliderNode(id, ComponentOrientation.Vertical),
            "Progress" or "HorizontalProgress" => new ProgressNode(id, ComponentOrientation.Horizontal),
            "VerticalProgress" => new ProgressNode(id, ComponentOrientation.Vertical),
            "NeedleGauge" => new NeedleGaugeNode(id, NeedleGaugeStyle.Arc),
            "AlarmGauge" => new NeedleGaugeNode(id, NeedleGaugeStyle.Alarm),
            "ColorPicker" => new ColorPickerNode(id),
            "EventIndicator" => new EventIndicatorNode(id),
            "ComponentInstance" => new ComponentInstanceNode(id),
            _ => null,
        };
        if (node is null)
        {
            // The message shows the kind as it was passed, before trimming.
            error = $"Node kind '{kind}' is not supported by the Alpha toolset. Call GetSupportedNodeKinds for the list.";
            return false;
        }

        // The node has no size yet; callers apply ApplyDefaultGeometry separately.
        return true;
    }

    /// <summary>
    /// Reasonable default size for a freshly-created node, chosen by its kind.
    /// </summary>
    internal static void ApplyDefaultGeometry(SceneNode node)
    {
        (node.Width, node.Height) = node switch
        {
            TextNode => (200d, 32d),
            RectangleNode => (160d, 80d),
            CircleNode => (80d, 80d),
            GaugeNode => (120d, 120d),
            LampNode => (60d, 60d),
            ButtonNode => (140d, 40d),
            DiscreteIndicatorNode => (60d, 60d),
            MultiStateIndicatorNode => (80d, 80d),
            ImageNode => (160d, 120d),
            ColorPickerNode => (200d, 40d),
            EventIndicatorNode => (200d, 48d),
            InputNode => (180d, 32d),
            ChoiceNode => (160d, 32d),
            TemporalNode => (180d, 32d),
            VectorGraphicNode => (120d, 120d),
            ProgressNode => (240d, 24d),
            SliderNode => (240d, 24d),
            RangeSliderNode => (240d, 24d),
            NeedleGaugeNode => (220d, 200d),
            ComponentInstanceNode => (160d, 80d),
            _ => (160d, 80d),
        };
    }
}
