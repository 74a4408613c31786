/*
 * Maps each bindable scene node type to its primary binding string. The same fourteen types appear
 * in Primary, TrySetPrimary and CanBind, so adding a node type means updating all three.
 * RangeSliderNode uses its lower binding throughout, matching the name PrimaryProperty returns.
 */
using System;

namespace DrareTor.ProjectModel;

public static class SceneNodeValueBindings
{
    /// <summary>
    /// Gives "lowerBinding" for range sliders and "binding" for every other node, including types
    /// that CanBind rejects.
    /// </summary>
    public static string PrimaryProperty(SceneNode node) => node is RangeSliderNode ? "lowerBinding" : "binding";

    /// <summary>
    /// Node types without a binding give null. A null node also falls to the discard arm and gives
    /// null.
    /// </summary>
    public static string? Primary(SceneNode node) => node switch
    {
        GaugeNode item => item.Binding,
        LampNode item => item.Binding,
        ButtonNode item => item.Binding,
        TextNode item => item.Binding,
        DiscreteIndicatorNode item => item.Binding,
        MultiStateIndicatorNode item => item.Binding,
        InputNode item => item.Binding,
        ChoiceNode item => item.Binding,
        TemporalNode item => item.Binding,
        SliderNode item => item.Binding,
        RangeSliderNode item => item.LowerBinding,
        ProgressNode item => item.Binding,
        NeedleGaugeNode item => item.Binding,
        ColorPickerNode item => item.Binding,
        _ => null
    };

    public static bool TrySetPrimary(SceneNode node, string value)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A null value is stored as an empty string, so a bound node never holds null after this
        // call.
        var normalized = value ?? string.Empty;
        switch (node)
        {
            case GaugeNode item: item.Binding = normalized; return true;
            case LampNode item: item.Binding = normalized; return true;
            case ButtonNode item: item.Binding = normalized; return true;
            case TextNode item: item.Binding = normalized; return true;
            case DiscreteIndicatorNode item: item.Binding = normalized; return true;
            case MultiStateIndicatorNode item: item.Binding = normalized; return true;
            case InputNode item: item.Binding = normalized; return true;
            case ChoiceNode item: item.Binding = normalized; return true;
            case TemporalNode item: item.Binding = normalized; return true;
            case SliderNode item: item.Binding = normalized; return true;
            case RangeSliderNode item: item.LowerBinding = normalized; return true;
            case ProgressNode item: item.Binding = normalized; return true;
            case NeedleGaugeNode item: item.Binding = normalized; return true;
            case ColorPickerNode item: item.Binding = normalized; return true;
            // False means the node type has no binding, and nothing is changed.
            default: return false;
        }
    }

    /// <summary>
    /// A null node yields false.
    /// </summary>
    public static bool CanBind(SceneNode node) => node is GaugeNode or LampNode or ButtonNode or TextNode or DiscreteIndicatorNode or MultiStateIndicatorNode or InputNode or ChoiceNode or TemporalNode or SliderNode or RangeSliderNode or ProgressNode or NeedleGaugeNode or ColorPickerNode;
    /// <summary>
    /// Only lamps, buttons, text and choice nodes have display text here; every other type, and
    /// null, gives null.
    /// </summary>
    public static string? Text(SceneNode node) => node switch
    {
        LampNode item => item.Text,
        ButtonNode item => item.Text,
        TextNode item => item.Text,
        ChoiceNode item => item.Text,
        _ => null
    };
}
