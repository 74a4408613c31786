/*
 * Builds a copy of a render scene in which each node carries live values. For every node it fills
 * the node's own binding, the lower and upper bound numbers and each property binding from the
 * first source that knows the tag: the tag engine, then the HMI variable store, then the shared
 * value hub. A caller-supplied predicate gates every tag read. Nodes that end up hidden are
 * dropped unless keepHiddenNodes is set. Kept hidden nodes record their prior visibility, and the
 * next pass restores it before bindings are evaluated again.
 */
using System.Globalization;
using System.Text.Json;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;

namespace DrareTor.Runtime.Core;

public static class RuntimeSceneEnricher
{
    public static RenderScene Enrich(RenderScene scene, TagEngine tags, HmiVariableStore? variables = null, RuntimeValueHub? values = null, bool keepHiddenNodes = false, Func<string, bool>? canReadTag = null)
    {
        // A missing predicate lets every tag be read.
        Func<string, bool> mayRead = canReadTag ?? (_ => true);
        // EnrichNode returns null for dropped nodes; the filter and cast remove those, and `with`
        // keeps every other scene field as it was.
        var nodes = scene.Nodes.Select(node => EnrichNode(node, tags, variables, values, keepHiddenNodes, mayRead))
            .Where(node => node is not null).Cast<RenderNode>().ToArray();
        return scene with { Nodes = nodes };
    }

    private static RenderNode? EnrichNode(RenderNode node, TagEngine tags, HmiVariableStore? variables, RuntimeValueHub? values, bool keepHiddenNodes, Func<string, bool> canReadTag)
    {
        var enriched = node;
        // The node gets a fresh dictionary, so writes below do not touch the source node's
        // properties. Keys compare ordinally, so "Visible" and "visible" are distinct entries.
        var properties = node.Properties is null
            ? new Dictionary<string, object?>(StringComparer.Ordinal)
            : node.Properties.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);

        // These markers come from an earlier enrichment pass. For example, if a binding hid a node
        // that was authored visible, the earlier pass stored true and set visible to false; here
        // visible goes back to true before bindings run again.
        properties.Remove("alarmStyle");
        if (properties.Remove("bindingVisibleBeforeHide", out var priorVisibility)) properties["visible"] = priorVisibility;
        properties.Remove("bindingHiddenTargets");
        var activeHiddenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lookups stop at the first source that has the tag. HMI variables report no quality of
        // their own, so they are shown as Good.
        var mayReadNodeTag = node.Binding is not null && canReadTag(node.Binding);
        if (mayReadNodeTag && tags.TryGet(node.Binding!, out var live))
        {
            enriched = enriched with { DisplayValue = live.DisplayValue, Quality = live.Quality.ToString() };
            if (live.IsForced) properties["valueForced"] = true;
        }
        else if (mayReadNodeTag && variables?.TryGet(node.Binding!, out var hmiValue) == true)
        {
            enriched = enriched with { DisplayValue = hmiValue.DisplayValue, Quality = "Good" };
        }
        else if (mayReadNodeTag && values?.TryGet(node.Binding!, out var sharedValue) == true)
        {
            enriched = enriched with { DisplayValue = sharedValue.DisplayValue, Quality = sharedValue.Quality.ToString() };
            if (sharedValue.IsForced) properties["valueForced"] = true;
        }

        // Fills lowerDisplayValue and upperDisplayValue from whatever tags lowerBinding and
        // upperBinding name.
        EnrichBoundNumber("lowerBinding", "lowerDisplayValue", tags, variables, values, canReadTag, ref properties);
        EnrichBoundNumber("upperBinding", "upperDisplayValue", tags, variables, values, canReadTag, ref properties);

        // Explicit bindings take precedence; the older per-property binding keys are read only
        // when the node has none.
        var bindings = node.PropertyBindings is { Count: > 0 } explicitBindings
            ? explicitBindings
            : LegacyBindings(properties);

        foreach (var binding in bindings)
        {
            // The current value is passed to the evaluator as both of its last two arguments.
            // source stays null when the tag is blank, not readable or unknown to all three
            // sources.
            var current = PropertyValue(binding.TargetProperty, enriched, properties);
            BindingValue? source = null;
            if (!string.IsNullOrWhiteSpace(binding.SourceTagId) && canReadTag(binding.SourceTagId))
            {
                if (tags.TryGet(binding.SourceTagId, out var sample)) source = new(sample.Value, sample.Quality.ToString());
                else if (variables?.TryGet(binding.SourceTagId, out var variable) == true) source = new(variable.Value, "Good");
                else if (values?.TryGet(binding.SourceTagId, out var value) == true) source = new(value.Value, value.Quality.ToString());
            }
            var result = BindingEvaluator.Evaluate(binding, source, current, current);
            // Without keepHiddenNodes, a hiding result drops the whole node at once, and later
            // bindings are not evaluated. Otherwise the target is recorded in lower case and its
            // value is not applied.
            if (result.Hide)
            {
                if (!keepHiddenNodes) return null;
                activeHiddenTargets.Add(binding.TargetProperty.ToLowerInvariant());
                continue;
            }
            if (result.AlarmStyle) properties["alarmStyle"] = true;
            ApplyPropertyBindingValue(binding.TargetProperty, result.Value, ref enriched, ref properties);
        }

        if (activeHiddenTargets.Count > 0)
        {
            // This reads visibility after every other binding has been applied, so a visible
            // binding earlier in the loop affects what is stored for restoring.
            properties["bindingVisibleBeforeHide"] = PropertyBoolean("visible", true, properties);
            properties["bindingHiddenTargets"] = activeHiddenTargets.ToArray();
            properties["visible"] = false;
        }

        // This also catches nodes hidden by an authored or bound visible value of false, not only
        // by a hiding result.
        if (!PropertyBoolean("visible", true, properties))
        {
            if (!keepHiddenNodes) return null;
            properties["visible"] = false;
        }

        return enriched with { Properties = properties };
    }

    private static IReadOnlyList<PropertyBindingDefinition> LegacyBindings(
        IReadOnlyDictionary<string, object?> properties)
    {
        var result = new List<PropertyBindingDefinition>();
        BindingFromProperty("fill", "fillBinding");
        BindingFromProperty("stroke", "strokeBinding");
        BindingFromProperty("textColor", "textColorBinding");
        BindingFromProperty("visible", "visibleBinding");
        BindingFromProperty("enabled", "enabledBinding");
        BindingFromProperty("blink", "blinkBinding");

        return result;

        // A JSON string is unwrapped, and anything else goes through ToString. For example,
        // fillBinding holding "Pump1.Color" yields a binding of fill to that tag; blank values add
        // nothing.
        void BindingFromProperty(string target, string property)
        {
            if (!properties.TryGetValue(property, out var raw)) return;
            var resolved = raw is JsonElement json && json.ValueKind == JsonValueKind.String
                ? json.GetString()
                : raw?.ToString();
            if (!string.IsNullOrWhiteSpace(resolved))
                result.Add(new PropertyBindingDefinition { TargetProperty = target, SourceTagId = resolved });
        }
    }

    private static void EnrichBoundNumber(
        string bindingProperty,
        string valueProperty,
        TagEngine tags,
        HmiVariableStore? variables,
        RuntimeValueHub? values,
        Func<string, bool> canReadTag,
        ref Dictionary<string, object?> properties)
    {
        var tagId = PropertyString(bindingProperty, properties);
        // When the tag is blank, not readable or not found, any value already stored under
        // valueProperty is left in place.
        if (string.IsNullOrWhiteSpace(tagId) || !canReadTag(tagId)) return;
        if (tags.TryGet(tagId, out var live)) properties[valueProperty] = live.DisplayValue;
        else if (variables?.TryGet(tagId, out var variable) == true) properties[valueProperty] = variable.DisplayValue;
        else if (values?.TryGet(tagId, out var value) == true) properties[valueProperty] = value.DisplayValue;
    }

    /// <summary>
    /// The target matches case-insensitively for the known names. Other targets fall back to an
    /// exact-case lookup in the ordinal dictionary.
    /// </summary>
    private static object? PropertyValue(string target, RenderNode enriched,
        IReadOnlyDictionary<string, object?> properties)
        => target.ToLowerInvariant() switch
        {
            "text" => enriched.Text,
            "fill" => enriched.Fill,
            "stroke" => enriched.Stroke,
            "textcolor" => PropertyString("textColor", properties),
            "visible" => PropertyBoolean("visible", true, properties),
            "enabled" => PropertyBoolean("enabled", true, properties),
            "blink" => PropertyBoolean("blink", false, properties),
            _ => properties.TryGetValue(target, out var value) ? value : null
        };

    private static void ApplyPropertyBindingValue(string target, object? value, ref RenderNode enriched,
        ref Dictionary<string, object?> properties)
    {
        // A null result leaves the property as it was.
        if (value is null) return;

        switch (target.ToLowerInvariant())
        {
            case "text":
                enriched = enriched with { Text = FormatBoundValue(value, properties) };
                break;
            case "fill":
                enriched = enriched with { Fill = value.ToString() };
                break;
            case "stroke":
                enriched = enriched with { Stroke = value.ToString() };
                break;
            case "textcolor":
                properties["textColor"] = value;
                break;
            case "visible":
                properties["visible"] = value;
                break;
            case "enabled":
                properties["enabled"] = value;
                break;
            case "blink":
                properties["blink"] = value;
                break;
            default:
                // Unknown targets are stored under the binding's own spelling of the property
                // name.
                properties[target] = value;
                break;
        }
    }

    /// <summary>
    /// For example, value 12.345 with valueFormat "F1" and unit "bar" gives "12.3 bar". Text that
    /// does not parse as a finite number, or a format the runtime rejects, keeps the
    /// invariant-culture raw text.
    /// </summary>
    private static string FormatBoundValue(object value, IReadOnlyDictionary<string, object?> properties)
    {
        var culture = CultureInfo.InvariantCulture;
        var text = Convert.ToString(value, culture) ?? string.Empty;
        var format = PropertyString("valueFormat", properties)?.Trim();
        if (!string.IsNullOrWhiteSpace(format)
            && double.TryParse(text, NumberStyles.Float, culture, out var number)
            && double.IsFinite(number))
        {
            try { text = number.ToString(format, culture); }
            catch (FormatException) { /* Preserve the commissioning-safe raw value */ }
        }

        var unit = PropertyString("unit", properties)?.Trim();
        return string.IsNullOrWhiteSpace(unit) ? text : $"{text} {unit}";
    }

    private static string? PropertyString(string property, IReadOnlyDictionary<string, object?> properties)
    {
        if (!properties.TryGetValue(property, out var raw)) return null;
        // A missing key gives null; a JSON value that is not a string turns into its ToString
        // text.
        return raw switch
        {
            JsonElement { ValueKind: JsonValueKind.String } json => json.GetString(),
            string text => text,
            _ => raw?.ToString()
        };
    }

    private static bool PropertyBoolean(string property, bool fallback, IReadOnlyDictionary<string, object?> properties)
    {
        // The order is a missing key, then JSON true or false, then a plain bool, then the shared
        // parser; anything it cannot read returns the fallback.
        if (!properties.TryGetValue(property, out var raw)) return fallback;
        bool value;
        if (raw is JsonElement json)
        {
            switch (json.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: break;
            }
        }
        return raw is bool direct ? direct : PropertyBindingSemantics.TryParseBoolean(raw, out value) ? value : fallback;
    }
}

/// <summary>
/// MaximumNodes defaults to 5,000 when a caller omits it.
/// </summary>
public sealed record RuntimeOpcUaBrowseRequest(
    string? EndpointUrl,
    string? RootNodeId,
    bool UseSecurity,
    int MaximumNodes = 5_000);
