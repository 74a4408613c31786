/*
 * Describes scene node kinds for an agent. Kinds lists the palette plus any factory kinds missing
 * from it, and GetSchema details one kind. Both create a throwaway node through SceneNodeFactory
 * with no arguments and apply its default geometry, so reported sizes come from a real instance.
 * GetSchema merges catalog properties with reflected ones and adds fixed write-semantics text
 * chosen by node type.
 */
using System.Reflection;
using DrareTor.ProjectModel;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

public sealed class NodeMetadataCatalog
{
    /// <summary>
    /// Invoked on every Kinds call, so the palette is read fresh each time rather than captured
    /// once.
    /// </summary>
    private readonly Func<IReadOnlyList<PaletteItemViewModel>> _palette;

    public NodeMetadataCatalog(Func<IReadOnlyList<PaletteItemViewModel>> palette)
    {
        _palette = palette ?? throw new ArgumentNullException(nameof(palette));
    }

    public IReadOnlyList<AgentNodeKind> Kinds()
    {
        var kinds = new List<AgentNodeKind>();
        foreach (var item in _palette())
        {
            // A palette kind the factory rejects stays listed but flagged not creatable, with size
            // 0 when no node came back.
            var creatable = SceneNodeFactory.TryCreate(item.Kind, [], out var node, out _);
            if (creatable && node is not null) SceneNodeFactory.ApplyDefaultGeometry(node);
            kinds.Add(new AgentNodeKind(item.Kind, item.DisplayName, item.Category, item.Description, creatable, node?.Width ?? 0, node?.Height ?? 0));
        }
        // Appended under category Alias; the ordinal match means a case variant of a palette kind
        // still counts as missing.
        foreach (var kind in SceneNodeFactory.SupportedKinds.Where(kind => kinds.All(item => !string.Equals(item.Kind, kind, StringComparison.Ordinal))))
        {
            SceneNode node;
            if (!SceneNodeFactory.TryCreate(kind, [], out node, out _) || node is null) continue;
            SceneNodeFactory.ApplyDefaultGeometry(node);
            kinds.Add(new AgentNodeKind(kind, kind, "Alias", "Accepted for compatibility.", true, node.Width, node.Height));
        }
        return kinds;
    }

    public AgentNodeSchema? GetSchema(string kind)
    {
        // Blank names and names the factory rejects both give null, so any returned schema is
        // creatable.
        if (string.IsNullOrWhiteSpace(kind)) return null;
        var requested = kind.Trim();
        if (!SceneNodeFactory.TryCreate(requested, [], out var node, out _) || node is null) return null;
        SceneNodeFactory.ApplyDefaultGeometry(node);
        // Rebuilds the whole kind list just to find display text; an unlisted kind falls back to
        // its own name and category Alias.
        var descriptor = Kinds().FirstOrDefault(item => string.Equals(item.Kind, requested, StringComparison.Ordinal));
        var properties = NodePropertyCatalog.Common([node]).Select(descriptor => new AgentNodeProperty(descriptor.Key, descriptor.PropertyName, descriptor.ValueType(node).Name, descriptor.Read(node), NodePropertyCatalog.IsTagReference(descriptor.PropertyName), NodePropertyCatalog.RequiresWritableTag(descriptor.PropertyName), NodePropertyCatalog.DynamicBindingTarget(descriptor.PropertyName, [node]), descriptor.Options(node))).ToList();
        // Case-insensitive, so a reflected property is dropped when the catalog key differs only
        // by case.
        var catalogKeys = properties.Select(item => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Adds public, settable, non-indexed properties of simple types that the catalog missed,
        // excluding Id and Kind; values use ToString, null giving an empty string, and enums offer
        // their names.
        foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(info => info.CanRead && info.GetIndexParameters().Length == 0 && info.CanWrite)
            .Where(info => info.PropertyType.IsPrimitive || info.PropertyType.IsEnum || info.PropertyType == typeof(string) || info.PropertyType == typeof(double) || info.PropertyType == typeof(int) || info.PropertyType == typeof(bool))
            .Where(info => !catalogKeys.Contains(info.Name) && info.Name is not ("Id" or "Kind"))
            .OrderBy(info => info.Name, StringComparer.Ordinal))
        {
            properties.Add(new AgentNodeProperty(property.Name, property.Name, property.PropertyType.Name, property.GetValue(node)?.ToString() ?? string.Empty,
                NodePropertyCatalog.IsTagReference(property.Name), NodePropertyCatalog.RequiresWritableTag(property.Name), NodePropertyCatalog.DynamicBindingTarget(property.Name, [node]),
                property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : Array.Empty<string>()));
        }
        // Action types are listed only for buttons, every node gets all event names, and
        // properties are re-sorted by key.
        return new AgentNodeSchema(requested, descriptor?.DisplayName ?? requested, descriptor?.Category ?? "Alias", descriptor?.Description ?? string.Empty, true,
            node.Width, node.Height,
            node is ButtonNode ? Enum.GetNames<ButtonActionType>() : Array.Empty<string>(),
            Enum.GetNames<HmiEventType>(),
            DescribeWriteSemantics(node),
            properties.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Types not matched above fall to the display-only text.
    /// </summary>
    private static string DescribeWriteSemantics(SceneNode node) => node switch
    {
        ButtonNode => "Read binding only. A button writes through its ActionType (WriteTag, NavigateScreen, OpenFaceplate, None) plus ActionTarget; a Button whose Binding points at a Boolean tag does not toggle it. Toggling requires an event handler action.",
        SliderNode or RangeSliderNode => "Operator input writes the bound tag through the audited command API when the tag is writable; the value is the control's current position.",
        InputNode => "Operator input writes the bound tag through the audited command API when the tag is writable; the value is the text or number the operator entered.",
        ChoiceNode => "Operator selection writes the bound tag through the audited command API when the tag is writable; the value is the selected option.",
        ColorPickerNode => "Operator selection writes the bound tag through the audited command API when the tag is writable; the value is the chosen colour.",
        _ => "No operator write. This element only displays values and can take property bindings.",
    };
}
