/*
 * Builds a RenderScene from a ScreenDefinition in one pass per call. Project creates a Projection
 * holding the screen id and the optional lookup tables and appends each top-level node with the
 * identity transform. Append copies the node's scalar properties by reflection into a camelCase
 * dictionary and rewrites binding and command sources through Resolve. It then recurses into a
 * component's definition with a scaled transform and a nested InstanceScope. That scope chain
 * prefixes child ids, lets parameter references resolve outward, and stops a definition from being
 * expanded inside itself. Reflected property lists are cached per node type, and nodes are sorted
 * by ZIndex at the end.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using DrareTor.ProjectModel;

namespace DrareTor.Rendering.Core;

/// <summary>
/// Projects a screen into the render contract: every node becomes a <see cref="RenderNode"/> with its
/// kind-specific settings in <see cref="RenderNode.Properties"/> (camelCase, enums by name), and every
/// component instance is expanded through the component library into its own nodes, placed in the
/// instance's bounds and owned by it.
/// </summary>
/// <remarks>
/// Inside an instance, <c>{Parameter}</c> resolves to the tag the instance binds the parameter to, or else to
/// the generated variable <c>__component.{screenId}.{instanceId}.parameter.{Parameter}</c>; <c>@local.Name</c>
/// resolves to <c>__component.{screenId}.{instanceId}.{Name}</c>; <c>context.Member</c> in a faceplate resolves
/// through <c>context</c>.
/// </remarks>
public sealed class RenderSceneProjector
{
    /// <summary>
    /// Stamped into each projected scene.
    /// </summary>
    private const string SchemaVersion = "1.0";

    /// <summary>
    /// These members are passed as explicit RenderNode arguments, with coordinates already
    /// transformed, so they are kept out of the property dictionary.
    /// </summary>
    private static readonly HashSet<string> ExplicitMembers = new(StringComparer.Ordinal)
    {
        nameof(SceneNode.Id), nameof(SceneNode.Kind), nameof(SceneNode.X), nameof(SceneNode.Y),
        nameof(SceneNode.Width), nameof(SceneNode.Height), nameof(SceneNode.ZIndex),
    };

    /// <summary>
    /// Static and shared by every projector; ConcurrentDictionary keeps GetOrAdd usable from
    /// concurrent Project calls.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> ScalarProperties = new();

    public RenderScene Project(
        ScreenDefinition screen,
        IReadOnlyDictionary<string, RenderTagValue>? tagValues = null,
        IReadOnlyDictionary<string, ComponentDefinition>? componentLibrary = null,
        IReadOnlyDictionary<string, string>? assetUrls = null,
        IReadOnlyDictionary<string, string>? context = null,
        RenderFaceplateContext? faceplateContext = null)
    {
        // Only the screen is required; a null table means no live values, no component expansion,
        // no asset URLs or no context rewriting respectively.
        ArgumentNullException.ThrowIfNull(screen);
        var projection = new Projection(screen.Id, tagValues, componentLibrary, assetUrls, context);
        var nodes = new List<RenderNode>();
        foreach (SceneNode node in screen.Nodes)
        {
            // Top-level nodes have no scope or owner and keep their own ZIndex.
            projection.Append(nodes, node, Transform.Identity, scope: null, ownerId: null, zIndex: node.ZIndex);
        }

        PopupScreenOptions popup = screen.PopupOptions;
        // OrderBy is stable, so nodes with equal ZIndex keep append order: an instance stays
        // before its expanded children. A blank popup title falls back to the screen name, and a
        // screen without parameters gets null rather than an empty array.
        return new RenderScene(
            SchemaVersion,
            screen.Id,
            screen.Name,
            screen.DesignWidth,
            screen.DesignHeight,
            screen.GridSize,
            nodes.OrderBy(node => node.ZIndex).ToArray(),
            screen.BackgroundColor,
            screen.GradientStart,
            screen.GradientEnd,
            screen.GradientAngle,
            screen.BorderColor,
            screen.BorderWidth,
            screen.CornerRadius,
            screen.EventHandlers.ToArray(),
            screen.Kind,
            screen.Kind is ScreenKind.Popup or ScreenKind.Dialog
                ? new RenderPopupOptions(
                    string.IsNullOrWhiteSpace(popup.Title) ? screen.Name : popup.Title,
                    popup.Modal,
                    popup.Draggable,
                    popup.Resizable,
                    popup.ShowCloseButton,
                    popup.CloseOnEscape,
                    popup.CloseOnOutsideClick,
                    popup.CloseOnNavigate,
                    popup.AllowMultipleInstances,
                    popup.Position,
                    popup.InitialX,
                    popup.InitialY,
                    popup.MinWidth,
                    popup.MinHeight,
                    popup.MaxWidth,
                    popup.MaxHeight,
                    popup.OverlayColor,
                    popup.OverlayOpacity)
                : null,
            screen.Parameters.Count == 0
                ? null
                : screen.Parameters
                    .Select(item => new RenderScreenParameter(item.Id, item.Name, item.DataType, item.Direction, item.DefaultValue, item.IsRequired, item.Description))
                    .ToArray(),
            faceplateContext);
    }

    /// <summary>
    /// Maps definition coordinates into screen coordinates. Example: offset (100, 50), scale (2,
    /// 0.5), node at (10, 20) sized 30×40 gives (120, 60) sized 60×20.
    /// </summary>
    private readonly record struct Transform(double OffsetX, double OffsetY, double ScaleX, double ScaleY)
    {
        public static Transform Identity => new(0, 0, 1, 1);

        public (double X, double Y, double Width, double Height) Apply(SceneNode node) =>
            (OffsetX + (node.X * ScaleX), OffsetY + (node.Y * ScaleY), node.Width * ScaleX, node.Height * ScaleY);
    }

    /// <summary>The component instance whose definition a node belongs to, and the scope that instance lives in.</summary>
    private sealed record InstanceScope(string Path, ComponentInstanceNode Instance, ComponentDefinition Definition, InstanceScope? Outer);

    /// <summary>
    /// Per-call state: the screen id used in generated variable names and the lookup tables shared
    /// by every node of the scene.
    /// </summary>
    private sealed class Projection(
        string screenId,
        IReadOnlyDictionary<string, RenderTagValue>? tagValues,
        IReadOnlyDictionary<string, ComponentDefinition>? library,
        IReadOnlyDictionary<string, string>? assetUrls,
        IReadOnlyDictionary<string, string>? context)
    {
        public void Append(List<RenderNode> nodes, SceneNode node, Transform transform, InstanceScope? scope, string? ownerId, int zIndex)
        {
            // Inner ids carry the instance path: child "valve" of instance "pump1" becomes
            // "pump1.valve", and a deeper child extends that path again.
            string id = scope is null ? node.Id : scope.Path + "." + node.Id;
            (double x, double y, double width, double height) = transform.Apply(node);
            Dictionary<string, object?> properties = ReadProperties(node);
            // Matching on "inding" and "ommand" catches both the bare camelCase keys ("binding",
            // "command") and compound ones ("textBinding"). The keys are copied first because the
            // values are rewritten during the loop; non-string values are left alone.
            foreach (string key in properties.Keys.Where(key => key.EndsWith("inding", StringComparison.Ordinal) || key.EndsWith("ommand", StringComparison.Ordinal)).ToArray())
            {
                if (properties[key] is string source)
                {
                    properties[key] = Resolve(source, scope);
                }
            }

            // Parameter targets are applied after the suffix loop, so values they write are not
            // resolved a second time.
            ApplyParameterTargets(node, scope, properties);

            string? binding = properties.GetValueOrDefault("binding") as string;
            // A whitespace binding counts as none, so it neither looks up a live value nor reaches
            // the render node.
            if (string.IsNullOrWhiteSpace(binding))
            {
                binding = null;
            }

            // The live value is looked up with the already resolved binding, so a component
            // parameter finds its bound tag's value.
            RenderTagValue? live = binding is not null && tagValues?.TryGetValue(binding, out RenderTagValue? value) == true ? value : null;
            string? assetSource = node is ImageNode image && assetUrls?.TryGetValue(image.AssetId, out string? url) == true ? url : null;
            // Without a library or a matching definition, the instance is still emitted but gets
            // no background, no commands and no expansion.
            ComponentDefinition? definition = node is ComponentInstanceNode instance
                && library?.TryGetValue(instance.DefinitionId, out ComponentDefinition? found) == true ? found : null;

            // The value text prefers DisplayValue over Value and is formatted invariantly; quality
            // is "Unknown" without a live value. Instances take the definition's background unless
            // it is transparent and never get a stroke; other nodes get fill and stroke only when
            // enabled. The button's action target is resolved in the node's scope.
            nodes.Add(new RenderNode(
                id,
                node.Kind,
                x,
                y,
                width,
                height,
                zIndex,
                properties.GetValueOrDefault("text") as string ?? string.Empty,
                binding,
                NullIfEmpty(properties.GetValueOrDefault("unit") as string),
                properties.GetValueOrDefault("minimum") as double?,
                properties.GetValueOrDefault("maximum") as double?,
                Convert.ToString(live?.DisplayValue ?? live?.Value, CultureInfo.InvariantCulture) ?? string.Empty,
                live?.Quality ?? "Unknown",
                ownerId,
                node.Locked,
                node is ComponentInstanceNode
                    ? definition is { IsBackgroundTransparent: false } ? definition.BackgroundColor : null
                    : node.FillEnabled ? properties.GetValueOrDefault("fill") as string : null,
                node is ComponentInstanceNode || !node.StrokeEnabled ? null : properties.GetValueOrDefault("stroke") as string,
                node is ButtonNode button ? button.ActionType : null,
                node is ButtonNode target ? Resolve(target.ActionTarget, scope) : null,
                assetSource,
                properties,
                node.PropertyBindings.Count == 0 ? null : node.PropertyBindings.Select(item => Rebind(item, scope)).ToArray(),
                node.EventHandlers.Count == 0 ? null : node.EventHandlers.ToArray(),
                node is ComponentInstanceNode commandOwner && definition is not null ? Commands(commandOwner, definition) : null));

            // The instance node itself is always emitted; only its children are skipped when the
            // same definition is already being expanded further out.
            if (node is ComponentInstanceNode expanded && definition is not null && !IsExpanding(expanded.DefinitionId, scope))
            {
                var inner = new InstanceScope(id, expanded, definition, scope);
                // A zero or negative view box dimension leaves that axis unscaled.
                double scaleX = definition.ViewBoxWidth > 0 ? width / definition.ViewBoxWidth : 1;
                double scaleY = definition.ViewBoxHeight > 0 ? height / definition.ViewBoxHeight : 1;
                double offsetX = x;
                double offsetY = y;
                // Uniform uses the smaller scale and centers the result. Example: instance
                // 200×100, view box 100×100 gives scales 2 and 1, so scale 1 and offsetX += (200 −
                // 100) / 2 = 50.
                if (definition.ResizeMode == ComponentResizeMode.Uniform)
                {
                    double scale = Math.Min(scaleX, scaleY);
                    offsetX += (width - (definition.ViewBoxWidth * scale)) / 2;
                    offsetY += (height - (definition.ViewBoxHeight * scale)) / 2;
                    scaleX = scaleY = scale;
                }

                // Children get the instance's id as owner and the instance's zIndex, so they
                // render on its layer, after it.
                foreach (SceneNode child in definition.Nodes)
                {
                    Append(nodes, child, new Transform(offsetX, offsetY, scaleX, scaleY), inner, id, zIndex);
                }
            }
        }

        /// <summary>
        /// Walks every enclosing scope, so both A inside A and A inside B inside A are caught.
        /// </summary>
        private static bool IsExpanding(string definitionId, InstanceScope? scope)
        {
            for (InstanceScope? outer = scope; outer is not null; outer = outer.Outer)
            {
                if (string.Equals(outer.Instance.DefinitionId, definitionId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One entry per command declared by the definition, whether or not the instance maps it.
        /// An unmapped command has no actions, and a blank mapping id becomes null.
        /// </summary>
        private static IReadOnlyList<RenderComponentCommand> Commands(ComponentInstanceNode instance, ComponentDefinition definition) =>
            definition.Commands
                .Select(command =>
                {
                    // The return value is ignored; mapping stays null when the instance has no
                    // entry for the command.
                    instance.CommandMappings.TryGetValue(command.Name, out ComponentCommandMappingDefinition? mapping);
                    return new RenderComponentCommand(
                        command.Name,
                        string.IsNullOrWhiteSpace(command.DisplayName) ? command.Name : command.DisplayName,
                        command.Kind.ToString(),
                        command.Confirmation.ToString(),
                        mapping is not null,
                        mapping is null || string.IsNullOrWhiteSpace(mapping.Id) ? null : mapping.Id,
                        command.Confirmation == ComponentCommandConfirmation.Required,
                        mapping?.Actions.ToArray() ?? [],
                        definition.Id);
                })
                .ToArray();

        /// <summary>A parameter's target <c>node.property</c> receives the instance's bound source or its value.</summary>
        private void ApplyParameterTargets(SceneNode node, InstanceScope? scope, Dictionary<string, object?> properties)
        {
            // Parameter targets only apply to nodes inside a component definition.
            if (scope is null)
            {
                return;
            }

            foreach (ComponentParameterDefinition parameter in scope.Definition.Parameters)
            {
                foreach (string target in parameter.Targets)
                {
                    // Targets have the form "nodeId.property". One without a dot or starting with
                    // one is skipped, and the id is compared with the child's own id, not the
                    // prefixed one.
                    int dot = target.IndexOf('.', StringComparison.Ordinal);
                    if (dot <= 0 || !string.Equals(target[..dot], node.Id, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string property = target[(dot + 1)..];
                    // A target ending in "Binding" receives the parameter's resolved source,
                    // either the bound tag or the generated variable. "textBinding" is stored
                    // under "binding", the key the render node reads.
                    if (property.EndsWith("Binding", StringComparison.Ordinal))
                    {
                        // Resolve returns null only for blank input, and "{name}" is never blank.
                        string source = Resolve("{" + parameter.Name + "}", scope)!;
                        properties[property is "textBinding" ? "binding" : property] = source;
                    }
                    else
                    {
                        // Other targets receive the instance's override string or the parameter's
                        // default, as text, replacing the node's own value.
                        properties[property] = scope.Instance.Overrides.TryGetValue(parameter.Name, out string? value)
                            ? value
                            : parameter.DefaultValue;
                    }
                }
            }
        }

        private static Dictionary<string, object?> ReadProperties(SceneNode node)
        {
            var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Reflection runs once per node type; later calls reuse the cached property list.
            foreach (PropertyInfo property in ScalarProperties.GetOrAdd(node.GetType(), ScalarPropertiesOf))
            {
                object? value = property.GetValue(node);
                // Enums are stored by name; other scalars keep their runtime type, so "minimum"
                // can later be read as double?.
                properties[JsonName(property.Name)] = value is Enum ? value.ToString() : value;
            }

            return properties;
        }

        /// <summary>
        /// Public, readable, non-indexed instance properties of scalar type (nullable types
        /// unwrapped), minus the explicit members.
        /// </summary>
        private static PropertyInfo[] ScalarPropertiesOf(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead
                    && property.GetIndexParameters().Length == 0
                    && !ExplicitMembers.Contains(property.Name)
                    && IsScalar(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType))
                .ToArray();

        /// <summary>
        /// Primitive covers bool, char and the numeric types; DateTime, Guid and collections are
        /// not included.
        /// </summary>
        private static bool IsScalar(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);

        private PropertyBindingDefinition Rebind(PropertyBindingDefinition binding, InstanceScope? scope)
        {
            string? source = Resolve(binding.SourceTagId, scope);
            // When resolution changes nothing, the original binding is reused without copying.
            if (string.Equals(source, binding.SourceTagId, StringComparison.Ordinal))
            {
                return binding;
            }

            // Every field is copied and only the source changes; a null source becomes an empty
            // string.
            return new PropertyBindingDefinition
            {
                TargetProperty = binding.TargetProperty,
                SourceTagId = source ?? string.Empty,
                Mode = binding.Mode,
                FallbackValue = binding.FallbackValue,
                BadQualityPolicy = binding.BadQualityPolicy,
                TrueValue = binding.TrueValue,
                FalseValue = binding.FalseValue,
                GradientMinimum = binding.GradientMinimum,
                GradientMaximum = binding.GradientMaximum,
                GradientStart = binding.GradientStart,
                GradientEnd = binding.GradientEnd,
                RangeRules = binding.RangeRules,
                ValueRules = binding.ValueRules,
                BitMaskRules = binding.BitMaskRules,
            };
        }

        /// <summary>Resolves a source reference in the scope of the component instance a node belongs to.</summary>
        private string? Resolve(string? source, InstanceScope? scope)
        {
            // Null or blank sources are returned as they are.
            if (string.IsNullOrWhiteSpace(source))
            {
                return source;
            }

            if (scope is not null)
            {
                // The length check means "{}" is not taken as a parameter reference.
                if (source.Length > 2 && source[0] == '{' && source[^1] == '}')
                {
                    string name = source[1..^1];
                    // A bound parameter is resolved again in the outer scope, so a binding written
                    // as "{Level}" by an enclosing definition reaches that instance's parameter;
                    // at the top level it goes on to context resolution.
                    if (scope.Instance.ParameterBindings.TryGetValue(name, out string? bound) && !string.IsNullOrWhiteSpace(bound))
                    {
                        return Resolve(bound, scope.Outer);
                    }

                    // A declared but unbound parameter becomes a generated variable. An undeclared
                    // brace name falls through to the @local and context checks.
                    if (scope.Definition.Parameters.Any(item => string.Equals(item.Name, name, StringComparison.Ordinal)))
                    {
                        return $"__component.{screenId}.{scope.Path}.parameter.{name}";
                    }
                }

                // The prefix is matched case-insensitively, but the name after it is kept as
                // written.
                if (source.StartsWith("@local.", StringComparison.OrdinalIgnoreCase))
                {
                    return $"__component.{screenId}.{scope.Path}.{source["@local.".Length..]}";
                }
            }

            // Reached at the top level, and inside an instance by anything that is neither a
            // parameter reference nor @local.
            return ResolveContext(source);
        }

        private string ResolveContext(string source)
        {
            // Without a context, sources are returned unchanged.
            if (context is null || context.Count == 0)
            {
                return source;
            }

            const string prefix = "context.";
            // Trimming only affects the lookup; an unresolved source is returned untrimmed.
            string trimmed = source.Trim();
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }

            // A missing or blank context entry leaves the original source in place.
            return context.TryGetValue(trimmed[prefix.Length..], out string? resolved) && !string.IsNullOrWhiteSpace(resolved) ? resolved : source;
        }

        /// <summary>
        /// Whitespace-only units become null.
        /// </summary>
        private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Only the first character is lowered: "TextBinding" becomes "textBinding", while
        /// "IsVisible" becomes "isVisible".
        /// </summary>
        private static string JsonName(string name) => char.ToLowerInvariant(name[0]) + name[1..];
    }
}
