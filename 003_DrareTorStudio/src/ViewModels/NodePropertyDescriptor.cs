/*
 * Links an inspector entry to a scene node property by reflection and converts between its value
 * and invariant-culture text. Read formats values for display, while Parse and Write turn text
 * back into typed values. Opacity-style properties appear as 0–100 percentages but are stored as
 * fractions. Options supplies choice lists for booleans, stretch properties and enums. Each call
 * looks the property up again on the node.
 */
using System.Globalization;
using System.Reflection;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.ViewModels;

internal sealed record NodePropertyDescriptor(
    string Key,
    string PropertyName,
    string Category,
    Func<SceneNode, bool> Applies)
{
    public Type ValueType(SceneNode node) => Property(node).PropertyType;

    public string Read(SceneNode node)
    {
        var value = Property(node).GetValue(node);

        // Opacity values are stored as fractions, so 0.5 is shown as "50".
        if (IsOpacityPercentage && value is double percent)
        {
            return (percent * 100d).ToString("0.###", CultureInfo.InvariantCulture);
        }

        return value switch
        {
            null => string.Empty,
            double number => number.ToString("0.###", CultureInfo.InvariantCulture),
            float number => number.ToString("0.###", CultureInfo.InvariantCulture),
            bool b => b.ToString(),
            _ => value.ToString() ?? string.Empty
        };
    }

    public void Write(SceneNode node, string text)
    {
        // Parsing happens before SetValue, so text that fails to parse throws and leaves the
        // property unchanged.
        Property(node).SetValue(node, Parse(node, text));
    }

    public object? Parse(SceneNode node, string text)
    {
        var property = Property(node);
        if (IsOpacityPercentage)
        {
            var percent = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            // Rejects NaN, infinity and values outside 0–100; for example, "50" returns 0.5.
            if (!double.IsFinite(percent) || percent is < 0d or > 100d)
            {
                throw new FormatException("Opacity percentage must be between 0 and 100.");
            }

            return percent / 100d;
        }

        return property.PropertyType switch
        {
            var t when t == typeof(string) => text,
            var t when t == typeof(bool) => bool.Parse(text),
            var t when t == typeof(int) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture),
            var t when t == typeof(double) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            var t when t == typeof(double?) => string.IsNullOrWhiteSpace(text)
                ? null
                : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            var t when t!.IsEnum => Enum.Parse(t, text, ignoreCase: true),
            _ => throw new NotSupportedException($"Inspector property type '{property.PropertyType.Name}' is not supported.")
        };
    }

    /// <summary>
    /// No parsing or conversion happens here, so the caller must pass a value that fits the
    /// property type.
    /// </summary>
    public void WriteValue(SceneNode node, object? value)
    {
        Property(node).SetValue(node, value);
    }

    public IReadOnlyList<string> Options(SceneNode node)
    {
        var type = ValueType(node);
        if (type == typeof(bool))
        {
            return [bool.TrueString, bool.FalseString];
        }
        // This name check runs before the enum case, so these two properties always offer these
        // three choices.
        if (PropertyName is "Stretch" or "ImageStretch")
        {
            return ["Uniform", "Fill", "Stretch"];
        }

        return type.IsEnum ? Enum.GetNames(type) : [];
    }

    private PropertyInfo Property(SceneNode node)
    {
        // The node's runtime type is checked first, then SceneNode; if neither has the property,
        // the call throws.
        return node.GetType().GetProperty(PropertyName)
            ?? typeof(SceneNode).GetProperty(PropertyName)
            ?? throw new InvalidOperationException($"Property '{PropertyName}' is not available on '{node.Kind}'.");
    }

    private bool IsOpacityPercentage => PropertyName is
        "Opacity" or "FillOpacity" or "StrokeOpacity" or "TextOpacity" or "DisabledOpacity";
}
