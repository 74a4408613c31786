/*
 * Builds the three built-in industrial components (a process line, a two-way valve and an
 * instrument) as ordinary component definitions, and looks them up by id beside a project's own
 * components. Each builder creates new nodes, ports and parameters from the given style profile on
 * every call, so callers get objects they can change without touching other copies. Colour is
 * never fixed in a node: each coloured property gets a configured binding on the State parameter
 * whose rules and fallback come from IndustrialStateStyles for that style. Parameters reach nodes
 * either through "node.property" target strings or through bindings whose source is the parameter
 * name in braces, such as "{Orientation}". The Catalog property describes the same three ids as
 * static data for pickers and validators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareTor.ProjectModel;

/// <summary>
/// System component library.
/// 
/// Three vector primitives, assembled as data: a process line, a valve and an
/// instrument. These are ordinary <see cref="ComponentDefinition"/> objects held
/// in code rather than on disk, so they ride the same path an engineer's
/// components take - instantiation, the canvas, the validator, delivery.
/// 
/// They are not magic: every element is an ordinary scene node the engineer can
/// move, resize or restyle, and every choice that would change which tags a
/// component reads or writes is a parameter, never a hidden switch.
/// 
/// Colour lives in semantic slots. A slot carries a tag and a word or number, and
/// the element turns that into colour at render time through bindings. Nothing
/// here raises, clears or judges an alarm.
/// </summary>
public static class IndustrialComponentLibrary
{
    /// <summary>
    /// Every built-in id below starts with this prefix, which is all IsBuiltin checks.
    /// </summary>
    public const string IdPrefix = "builtin_";

    /// <summary>
    /// Bumped when a primitive's topology or slot set changes incompatibly, so a
    /// project that recorded the older revision can be told.
    /// </summary>
    public const string Revision = "1";

    /// <summary>
    /// Written into each definition's Category and each catalog descriptor, so the three primitives
    /// group together.
    /// </summary>
    public const string Category = "Industrial";

    /// <summary>
    /// Ids are compared ordinally everywhere in this class, so they are case-sensitive:
    /// "Builtin_valve_two_way" matches nothing.
    /// </summary>
    public const string ProcessLineId = "builtin_process_line";
    public const string ValveId = "builtin_valve_two_way";
    public const string InstrumentId = "builtin_instrument";

    // Parameter names. A single contract so the instance editor, the validator and
    // any code that instantiates a primitive cannot drift apart.
    public const string LabelParameter = "Label";

    /// <summary>
    /// Shared by all three primitives; StateSlot always registers it under this name, and every
    /// StateBinding reads it as "{State}".
    /// </summary>
    public const string StateParameter = "State";

    // Process line
    public const string RouteParameter = "Route";
    /// <summary>
    /// Its value is written straight to the route node's strokeWidth, so the default "40" matches
    /// the route's initial StrokeWidth of 40.
    /// </summary>
    public const string ThicknessParameter = "Thickness";
    public const string MediumParameter = "Medium";
    /// <summary>
    /// A boolean that drives both the flow and the marker node's visibility, so the dashed line and
    /// the arrow appear and disappear together.
    /// </summary>
    public const string ShowFlowParameter = "ShowFlow";
    /// <summary>
    /// Has no parameter target; it acts only through the marker's rotation binding, which reads
    /// "{FlowDirection}".
    /// </summary>
    public const string FlowDirectionParameter = "FlowDirection";

    // Valve
    public const string OrientationParameter = "Orientation";
    /// <summary>
    /// Reaches the valve only through the detail layer's visibility binding and the
    /// "actuator.visible" target.
    /// </summary>
    public const string ShowActuatorParameter = "ShowActuator";
    public const string ShowPositionParameter = "ShowPosition";
    /// <summary>
    /// Read by the position text node through a direct binding; it is also listed as a value slot
    /// for the valve in Catalog.
    /// </summary>
    public const string PositionParameter = "Position";
    /// <summary>
    /// Has no target and no binding here; its allowed words are repeated as the valve's last array
    /// in Catalog.
    /// </summary>
    public const string CommandCapabilityParameter = "CommandCapability";

    // Instrument
    public const string ValueParameter = "Value";
    public const string UnitParameter = "Unit";
    /// <summary>
    /// Drives only the instrument's type letter, through the marker text binding.
    /// </summary>
    public const string InstrumentTypeParameter = "InstrumentType";
    /// <summary>
    /// Written to "value.valueFormat"; the default is an empty string.
    /// </summary>
    public const string DisplayFormatParameter = "DisplayFormat";
    public const string ShowUnitParameter = "ShowUnit";
    public const string ShowLabelParameter = "ShowLabel";

    // Orientation values
    public const string Horizontal = "horizontal";
    /// <summary>
    /// Both orientation words are the source values of OrientationBinding and of the valve's port
    /// orientation rule, so all three must use the same spelling.
    /// </summary>
    public const string Vertical = "vertical";

    // Flow direction values. What the medium is doing, as an engineer sees it.
    // Not an alarm state, not a claim about the process.
    public const string Forward = "forward";
    /// <summary>
    /// Matched by the marker rotation rules: Forward gives 0 degrees, Reverse gives 180, and any
    /// other word falls back to 0.
    /// </summary>
    public const string Reverse = "reverse";

    // The process line's natural box is a square 100 on a side, and the route
    // is given in that unit space ("0,50 100,50" is the centre line). The valve
    // and the instrument draw their symbol in a 100x100 square and add a
    // caption row below it.
    private const double LineViewBox = 100d;
    /// <summary>
    /// The valve and instrument symbols fill a 100-unit square; with the caption row their box is
    /// 100 + 32 = 132 high, the height passed to both constructors.
    /// </summary>
    private const double SymbolHeight = 100d;
    /// <summary>
    /// The caption row sits at Y = SymbolHeight, so the label and position texts occupy 100..132.
    /// </summary>
    private const double CaptionHeight = 32d;

    /// <summary>
    /// Checks only the prefix, so an id such as "builtin_other" returns true even though Find
    /// returns null for it; null, empty and whitespace return false.
    /// </summary>
    public static bool IsBuiltin(string? id)
        => !string.IsNullOrWhiteSpace(id) && id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>The catalog descriptor for an id, or null.</summary>
    public static IndustrialComponentDescriptor? Describe(string? id)
        => id is null
            ? null
            : Catalog.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The system primitives for a style, built fresh on every call.
    /// </summary>
    public static IReadOnlyList<ComponentDefinition> Definitions(ProjectStyleProfile style)
        => new[]
        {
            ProcessLine(style),
            Valve(style),
            Instrument(style),
        };

    /// <summary>A system primitive in the default style, or null.</summary>
    public static ComponentDefinition? Find(string? id) => Find(id, new ProjectStyleProfile());

    /// <summary>
    /// Maps an exact id to a new definition built in the given style; anything else, including a
    /// whitespace-only id, yields null.
    /// </summary>
    public static ComponentDefinition? Find(string? id, ProjectStyleProfile style)
    {
        // Rejects null, empty and whitespace before any comparison, so the ordinal checks below
        // never see a null.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // Each match builds a new definition, so two calls with the same id return separate
        // objects.
        if (string.Equals(id, ProcessLineId, StringComparison.Ordinal))
        {
            return ProcessLine(style);
        }

        if (string.Equals(id, ValveId, StringComparison.Ordinal))
        {
            return Valve(style);
        }

        if (string.Equals(id, InstrumentId, StringComparison.Ordinal))
        {
            return Instrument(style);
        }

        return null;
    }

    /// <summary>
    /// Builds one id-to-definition map where a project component or faceplate replaces a built-in
    /// with the same id. For example, a project component with id "builtin_valve" overrides the
    /// built-in valve entry.
    /// </summary>
    public static IReadOnlyDictionary<string, ComponentDefinition> ComponentMap(MetaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Ordinal keys keep the lookup exact and case-sensitive, matching the comparisons in Find.
        var map = new Dictionary<string, ComponentDefinition>(StringComparer.Ordinal);

        // Built-ins go in first, so any later entry with the same key overwrites them.
        foreach (var component in Definitions(project.Style))
        {
            map[component.Id] = component;
        }

        // The indexer replaces rather than throwing, so duplicate ids within the project resolve
        // to the last one listed.
        foreach (var component in project.Components)
        {
            map[component.Id] = component;
        }

        // Faceplates are written last, so a faceplate wins over both a component and a built-in
        // with the same id.
        foreach (var faceplate in project.Faceplates)
        {
            map[faceplate.Id] = faceplate;
        }

        return map;
    }

    /// <summary>
    /// Searches the project's components before the built-ins, so a project component reusing a
    /// built-in id shadows it. Faceplates are not searched here, unlike ComponentMap.
    /// </summary>
    public static ComponentDefinition? Find(MetaProject project, string? id)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // FirstOrDefault takes the first duplicate, whereas ComponentMap keeps the last, so the
        // two lookups differ when a project lists the same id twice.
        return project.Components.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal))
               ?? Find(id, project.Style);
    }

    /// <summary>
    /// A polyline across the natural 100x100 box.
    ///
    /// One rendered route, plus an optional dashed flow indication and a
    /// direction marker drawn over it. Colours come from the State slot through
    /// configured bindings.
    ///
    /// What it deliberately does not include: alarm lamps, interlock indicators,
    /// engineering-unit labels beyond the medium word, and any model of a
    /// specific industrial process. A line carries state, not meaning.
    /// </summary>
    private static ComponentDefinition ProcessLine(ProjectStyleProfile style)
    {
        // Width and height are both 100, matching the 0..100 point space of the route and flow
        // nodes and the 100x100 path view box of the marker.
        var definition = new ComponentDefinition(ProcessLineId, "Process line", 100d, 100d)
        {
            Description = "A process route drawn as a polyline with a configurable thickness and an optional flow indication. It carries no engineering meaning of its own.",
            Category = Category,
            Keywords = "pipe;line;route;process;flow",
            Revision = Revision,
            LibraryOrigin = ComponentLibraryOrigin.System,
            ResizeMode = ComponentResizeMode.Stretch,
            IsBackgroundTransparent = true,
            BorderWidth = 0d,
            CornerRadius = 0d,
        };

        // The route. Points are the component's own 0..100 space; resize and
        // rotation carry it, because points are never projected by hand.
        var lineNode = new VectorGraphicNode("route", VectorGraphicKind.Polyline)
        {
            X = 0d,
            Y = 0d,
            Width = 100d,
            Height = 100d,
            Points = "0,50 100,50",
            FillEnabled = false,
            StrokeEnabled = true,
            Stroke = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style).Stroke,
            StrokeWidth = 40d,
            LineCap = "Round",
            LineJoin = "Round",
            SemanticRole = NodeSemanticRole.ProcessConnection,
        };
        // Two bindings read the same State slot: one colours the stroke and one toggles blinking.
        // Both fall back to the BadQuality style when the value is bad or unmatched.
        lineNode.PropertyBindings.Add(StateBinding("stroke", style, s => s.Stroke));
        // The style's Blink flag is converted to the strings "True" or "False", because binding
        // values are text.
        lineNode.PropertyBindings.Add(StateBinding("blink", style, s => s.Blink ? bool.TrueString : bool.FalseString));

        // Flow indication, drawn above the pipe at the same points and hidden by
        // default.
        var flowNode = new VectorGraphicNode("flow", VectorGraphicKind.Polyline)
        {
            X = 0d,
            Y = 0d,
            Width = 100d,
            Height = 100d,
            Points = "0,50 100,50",
            FillEnabled = false,
            StrokeEnabled = true,
            Stroke = IndustrialStateStyles.Resolve(IndustrialState.Active, style).Stroke,
            StrokeWidth = 10d,
            StrokeDash = "12 12",
            StrokeOpacity = 0.75d,
            Visible = false,
            LineCap = "Round",
            LineJoin = "Round",
            SemanticRole = NodeSemanticRole.ProcessConnection,
        };
        // The flow node also follows the State slot, so its initial Active colour is replaced once
        // a state value arrives.
        flowNode.PropertyBindings.Add(StateBinding("stroke", style, s => s.Stroke));

        // Flow marker: one arrow drawn at the line's terminal, so the direction
        // of the medium is visible. It turns with FlowDirection: 0 forward,
        // 180 reverse.
        var markerNode = new VectorGraphicNode("marker", VectorGraphicKind.Path)
        {
            X = 0d,
            Y = 0d,
            Width = 100d,
            Height = 100d,
            PathData = "M84 38 L100 50 L84 62 Z",
            PathViewBoxX = 0d,
            PathViewBoxY = 0d,
            PathViewBoxWidth = 100d,
            PathViewBoxHeight = 100d,
            FillEnabled = true,
            Fill = IndustrialStateStyles.Resolve(IndustrialState.Active, style).Stroke,
            StrokeEnabled = false,
            Visible = false,
            SemanticRole = NodeSemanticRole.ProcessConnection,
        };
        // The arrow is filled rather than stroked, so it takes the state's Stroke colour through
        // its fill to match the line.
        markerNode.PropertyBindings.Add(StateBinding("fill", style, s => s.Stroke));
        // Unlike the state bindings, this one has no bad-quality policy and falls back to "0", so
        // an unreadable direction leaves the arrow pointing forward.
        markerNode.PropertyBindings.Add(new PropertyBindingDefinition
        {
            TargetProperty = "rotation",
            SourceTagId = "{" + FlowDirectionParameter + "}",
            Mode = PropertyBindingMode.Configured,
            ValueRules = new List<PropertyBindingValueRule>
            {
                new PropertyBindingValueRule { SourceValue = Forward, Value = "0" },
                new PropertyBindingValueRule { SourceValue = Reverse, Value = "180" },
            },
            FallbackValue = "0",
        });

        // The nodes are stored in the order route, flow, marker, so the dashed flow and the arrow
        // sit over the route they follow.
        definition.Nodes.Add(lineNode);
        definition.Nodes.Add(flowNode);
        definition.Nodes.Add(markerNode);

        // The ports are at the ends of the default route, (0,50) facing 180 degrees and (100,50)
        // facing 0. They stay at these coordinates when the Route parameter changes, so a custom
        // route should still start and end there to meet them.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "start",
            DisplayName = "Начало",
            Description = "Where the route begins.",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Input,
            Anchor = ComponentPortAnchor.Left,
            MaxConnections = 1,
            X = 0d,
            Y = 50d,
            Angle = 180d,
        });

        // MaxConnections is 1 on both ends, so a line links one thing at each end.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "end",
            DisplayName = "Конец",
            Description = "Where the route ends.",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Output,
            Anchor = ComponentPortAnchor.Right,
            MaxConnections = 1,
            X = 100d,
            Y = 50d,
            Angle = 0d,
        });

        // One value feeds two targets, the route's and the flow node's points, so the dashed flow
        // always traces the same polyline as the pipe.
        definition.Parameters.Add(String(RouteParameter, "Русский: Маршрут",
            "Route of the line in its own 0..100 space, for example '0,50 100,50' for a straight pipe or '0,50 50,50 50,100' for a bend.",
            "0,50 100,50", "route.points", "flow.points"));
        // Only the route's stroke width is targeted; the flow indication keeps its own width of
        // 10.
        definition.Parameters.Add(Integer(ThicknessParameter, "Толщина",
            "Thickness as a share of the element's cross-section, 1..100. The renderer scales it with the element, so 40 is 40% of the box.",
            "40", "route.strokeWidth"));
        // The first target becomes the parameter's primary target and the rest are added to
        // Targets; each names a node id from this method before the dot.
        definition.Parameters.Add(StateSlot("route.strokeBinding", "route.blinkBinding", "flow.strokeBinding", "marker.fillBinding"));
        // The first "Other" is the default and the rest are the options listed in the description.
        // Medium has no target or binding, so it never affects drawing.
        definition.Parameters.Add(Choice(MediumParameter, "Среда",
            "Visual metadata: which medium the line carries. It is never used to derive a unit, a range, an alarm or a colour.",
            "Other", "Gas", "Water", "Steam", "Oil", "Air", "Other"));
        // The default "false" matches the Visible = false set on both the flow and the marker
        // nodes.
        definition.Parameters.Add(Boolean(ShowFlowParameter, "Показать поток",
            "Draw the flow indication over the route.", "false", "flow.visible", "marker.visible"));
        // Forward appears twice on purpose: first as the default, then as the first option, giving
        // "One of: forward, reverse." in the description.
        definition.Parameters.Add(Choice(FlowDirectionParameter, "Направление потока",
            "Which way the medium travels. It turns the flow marker only; it is not an engineering claim about the process.",
            Forward, Forward, Reverse));

        return definition;
    }

    /// <summary>
    /// A two-way valve as one object: body and plate layers, an actuator detail,
    /// an actuator box, a caption and a position text. The shape of the symbol
    /// is an implementation detail of the body's path.
    ///
    /// The actuator visibility is the platform's ordinary visibility binding with
    /// configured Active/Inactive codes, so the same valve prints with an actuator
    /// and without one. The position value is a plain value binding: nothing is
    /// assumed about what 0 or 100 mean, the mapping is on the source tag, and the
    /// position shows a dash when the value is missing or bad.
    /// 
    /// CommandCapability is metadata about what an operator may do with this
    /// valve. The component writes nothing by itself; a command is an event and
    /// an action the engineer configures on the instance, through the platform's
    /// own write path.
    /// </summary>
    private static ComponentDefinition Valve(ProjectStyleProfile style)
    {
        // The box is 100 wide and 132 high: the 100-unit symbol square plus the 32-unit caption
        // row.
        var definition = new ComponentDefinition(ValveId, "Valve (two-way)", SymbolHeight, 132d)
        {
            Description = "A two-way valve with an optional actuator and position display. One object with semantic slots; the shape of the symbol is an implementation detail.",
            Category = Category,
            Keywords = "valve;gate;shutoff;actuator",
            Revision = Revision,
            LibraryOrigin = ComponentLibraryOrigin.System,
            ResizeMode = ComponentResizeMode.Uniform,
            IsBackgroundTransparent = true,
            BorderWidth = 0d,
            CornerRadius = 0d,
        };

        // All three layers take their path data from this one catalog symbol, chosen by layer role
        // inside SymbolLayer.
        var symbol = IndustrialSymbolCatalog.Find("valve.gate");
        // The fill and stroke flags decide which state bindings each layer gets: the body takes
        // both, the plate only fill, and the detail only stroke.
        var bodyLayer = SymbolLayer("body", symbol, IndustrialSymbolLayerRole.Body, style, fill: true, stroke: true);
        var plateLayer = SymbolLayer("plate", symbol, IndustrialSymbolLayerRole.Accent, style, fill: true, stroke: false);
        var detailLayer = SymbolLayer("detail", symbol, IndustrialSymbolLayerRole.Detail, style, fill: false, stroke: true);

        // Roles are set after creation because SymbolLayer leaves SemanticRole at its default.
        bodyLayer.SemanticRole = NodeSemanticRole.Body;
        plateLayer.SemanticRole = NodeSemanticRole.Indicator;
        detailLayer.SemanticRole = NodeSemanticRole.Actuator;

        // A vertical valve is the ordinary shape turned through a quarter, so
        // the layers rotate about their common centre instead of having a
        // second drawing.
        foreach (var layer in new[] { bodyLayer, plateLayer, detailLayer })
        {
            // Each layer gets its own new binding instance, so no binding object is shared between
            // nodes.
            layer.PropertyBindings.Add(OrientationBinding());
        }

        detailLayer.PropertyBindings.Add(new PropertyBindingDefinition
        {
            TargetProperty = "visible",
            SourceTagId = "{" + ShowActuatorParameter + "}",
            Mode = PropertyBindingMode.Configured,
            ValueRules = new List<PropertyBindingValueRule>
            {
                new PropertyBindingValueRule { SourceValue = "Active", Value = bool.FalseString },
                new PropertyBindingValueRule { SourceValue = "Inactive", Value = bool.TrueString },
            },
            FallbackValue = bool.TrueString,
        });

        var actuatorNode = new RectangleNode("actuator")
        {
            X = CaptionHeight,
            Y = 0d,
            Width = 36d,
            Height = 22d,
            CornerRadius = 3d,
            FillEnabled = true,
            Fill = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style).Fill,
            StrokeEnabled = true,
            Stroke = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style).Stroke,
            StrokeWidth = 3d,
            SemanticRole = NodeSemanticRole.Actuator,
        };
        // The actuator box follows the same State slot as the body, so it takes the same state
        // colours.
        actuatorNode.PropertyBindings.Add(StateBinding("fill", style, s => s.Fill));
        actuatorNode.PropertyBindings.Add(StateBinding("stroke", style, s => s.Stroke));
        // The actuator turns with the symbol layers through the same horizontal-0, vertical-90
        // rule.
        actuatorNode.PropertyBindings.Add(OrientationBinding());

        // The label fills 0..58 of the caption row and the position text fills 58..100, so
        // together they span the full 100-unit width.
        var labelNode = new TextNode("label")
        {
            X = 0d,
            Y = SymbolHeight,
            Width = 58d,
            Height = CaptionHeight,
            Text = string.Empty,
            FontSize = 16d,
            HorizontalTextAlignment = NodeHorizontalAlignment.Left,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            TextOverflow = TextOverflowMode.Ellipsis,
            FillEnabled = false,
            StrokeEnabled = false,
            SemanticRole = NodeSemanticRole.Label,
        };

        // Starts hidden; the ShowPosition parameter toggles it through "position.visible".
        var positionNode = new TextNode("position")
        {
            X = 58d,
            Y = SymbolHeight,
            Width = 42d,
            Height = CaptionHeight,
            Text = string.Empty,
            FontSize = 16d,
            HorizontalTextAlignment = NodeHorizontalAlignment.Right,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            TextOverflow = TextOverflowMode.Ellipsis,
            FillEnabled = false,
            StrokeEnabled = false,
            Visible = false,
            SemanticRole = NodeSemanticRole.Label,
        };
        // A direct binding shows the source value as text, with nothing mapped. A bad-quality
        // value or a missing one shows the dash fallback.
        positionNode.PropertyBindings.Add(new PropertyBindingDefinition
        {
            TargetProperty = "text",
            SourceTagId = "{" + PositionParameter + "}",
            Mode = PropertyBindingMode.Direct,
            FallbackValue = "—",
            BadQualityPolicy = BadQualityPolicy.UseFallback,
        });

        // The symbol layers come first and the texts last, in the same layer-then-caption order as
        // the drawing.
        definition.Nodes.Add(bodyLayer);
        definition.Nodes.Add(plateLayer);
        definition.Nodes.Add(detailLayer);
        definition.Nodes.Add(actuatorNode);
        definition.Nodes.Add(labelNode);
        definition.Nodes.Add(positionNode);

        // The inlet and outlet are at mid-height of the symbol square, not of the whole 132-high
        // box, so they line up with a process line's end ports at Y = 50.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "inlet",
            DisplayName = "Вход",
            Description = "Process inlet.",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Input,
            Anchor = ComponentPortAnchor.Left,
            MaxConnections = 1,
            X = 0,
            Y = 50d,
            Angle = 180d,
        });

        // On its own, the outlet stays at (100,50) facing right; the orientation rule below
        // supplies the vertical case.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "outlet",
            DisplayName = "Выход",
            Description = "Process outlet.",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Output,
            Anchor = ComponentPortAnchor.Right,
            MaxConnections = 1,
            X = 100d,
            Y = 50d,
            Angle = 0d,
        });

        // The symbol is horizontal by design; a vertical valve is the same
        // component turned a quarter. Declared, not guessed, so the placed
        // connector follows the rotation the engineer asked for.
        definition.PortOrientationRules.Add(new ComponentPortOrientationRule(OrientationParameter, Vertical, 90d)
        {
            CenterX = 50d,
            CenterY = 50d,
        });

        // Empty by default, so a new valve shows no caption text until the engineer names it.
        definition.Parameters.Add(String(LabelParameter, "Обозначение",
            "Tag or name shown under the valve.", string.Empty, "label.text"));
        definition.Parameters.Add(Choice(OrientationParameter, "Ориентация",
            "Which way the valve is installed. The symbol, the actuator and the plate turn together.",
            Horizontal, Horizontal, Vertical));
        definition.Parameters.Add(StateSlot("body.fillBinding", "body.strokeBinding", "plate.fillBinding", "plate.strokeBinding", "detail.strokeBinding", "actuator.fillBinding", "actuator.strokeBinding"));
        // The default "true" shows the actuator; the value also reaches the detail layer through
        // its "{ShowActuator}" binding.
        definition.Parameters.Add(Boolean(ShowActuatorParameter, "Показать привод",
            "Show the actuator on top of the body instead of the manual handwheel.", "true", "actuator.visible"));
        definition.Parameters.Add(Boolean(ShowPositionParameter, "Показать положение",
            "Show the position value next to the label.", "false", "position.visible"));
        // Built directly rather than through String, because it targets the position node's text
        // binding and not a plain text property.
        definition.Parameters.Add(new ComponentParameterDefinition(PositionParameter, "position.textBinding", string.Empty)
        {
            DisplayName = "Положение",
            Description = "Position slot, optional. Nothing is assumed about what 0 or 100 means: configure the mapping on the source tag, not here.",
            ValueType = ComponentParameterType.String,
            Direction = ComponentParameterDirection.Input,
        });
        // Default "None". Like every Choice, it has no target, so it changes nothing in the
        // drawing.
        definition.Parameters.Add(Choice(CommandCapabilityParameter, "Управление",
            "What an operator may do with this valve, as metadata. The component writes nothing by itself: a command is an event and an action on the instance, through the platform's own write path.",
            "None", "None", "OpenClose"));

        return definition;
    }

    /// <summary>
    /// One instrument: a round bubble, a type marker, the measured value, its
    /// unit and the label. The measured variable is a parameter choice driving
    /// visible text only; nothing is derived from it, no range, scale or alarm.
    /// 
    /// The value is an ordinary value slot. On Bad quality the binding falls
    /// back to a dash. Nothing here raises or clears an alarm.
    /// </summary>
    private static ComponentDefinition Instrument(ProjectStyleProfile style)
    {
        // Same 100 by 132 box as the valve: a 100-unit symbol square and a 32-unit caption row.
        var definition = new ComponentDefinition(InstrumentId, "Instrument", SymbolHeight, 132d)
        {
            Description = "One instrument for pressure, temperature, flow, level or any analogue value: bubble, type marker, value, unit and label. The unit is never derived from anything.",
            Category = Category,
            Keywords = "instrument;transmitter;gauge;sensor;pressure;temperature;flow;level",
            Revision = Revision,
            LibraryOrigin = ComponentLibraryOrigin.System,
            ResizeMode = ComponentResizeMode.Uniform,
            IsBackgroundTransparent = true,
            BorderWidth = 0d,
            CornerRadius = 0d,
        };

        // Inset by 4 on each side (4 + 92 + 4 = 100), so a stroke width of 4 stays inside the
        // symbol square.
        var bubble = new CircleNode("bubble")
        {
            X = 4d,
            Y = 4d,
            Width = 92d,
            Height = 92d,
            FillEnabled = true,
            Fill = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style).Fill,
            StrokeEnabled = true,
            Stroke = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style).Stroke,
            StrokeWidth = 4d,
            SemanticRole = NodeSemanticRole.Indicator,
        };
        // The bubble's fill and outline follow the State slot and fall back to the BadQuality
        // style.
        bubble.PropertyBindings.Add(StateBinding("fill", style, s => s.Fill));
        bubble.PropertyBindings.Add(StateBinding("stroke", style, s => s.Stroke));

        // The measured variable as a letter, coloured through the ordinary text
        // colour binding.
        var markerNode = new TextNode("marker")
        {
            X = 12d,
            Y = 10d,
            Width = 38d,
            Height = 24d,
            Text = "I",
            FontSize = 18d,
            FontBold = true,
            HorizontalTextAlignment = NodeHorizontalAlignment.Left,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            FillEnabled = false,
            StrokeEnabled = false,
            SemanticRole = NodeSemanticRole.Label,
        };
        // Maps the type word to one letter, e.g. "Pressure" gives "P"; any word outside the five
        // rules, including an empty one, shows "I".
        markerNode.PropertyBindings.Add(new PropertyBindingDefinition
        {
            TargetProperty = "text",
            SourceTagId = "{" + InstrumentTypeParameter + "}",
            Mode = PropertyBindingMode.Configured,
            ValueRules = new List<PropertyBindingValueRule>
            {
                new PropertyBindingValueRule { SourceValue = "Generic", Value = "I" },
                new PropertyBindingValueRule { SourceValue = "Pressure", Value = "P" },
                new PropertyBindingValueRule { SourceValue = "Temperature", Value = "T" },
                new PropertyBindingValueRule { SourceValue = "Flow", Value = "F" },
                new PropertyBindingValueRule { SourceValue = "Level", Value = "L" },
            },
            FallbackValue = "I",
        });
        // Every text node in the instrument except none gets its colour from State through the
        // same TextColor binding, so all text changes colour together.
        markerNode.PropertyBindings.Add(TextColorBinding(style));

        // The value row spans Y 36..70 and the unit row 70..92, both inside the bubble's 4..96
        // span.
        var valueNode = new TextNode("value")
        {
            X = 8d,
            Y = 36d,
            Width = 84d,
            Height = 34d,
            Text = string.Empty,
            FontSize = 28d,
            FontBold = true,
            HorizontalTextAlignment = NodeHorizontalAlignment.Center,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            TextOverflow = TextOverflowMode.Ellipsis,
            EmptyText = "—",
            BadQualityText = "—",
            FillEnabled = false,
            StrokeEnabled = false,
            SemanticRole = NodeSemanticRole.Label,
        };
        // Three layers of dash: EmptyText for an empty value, BadQualityText on the node, and the
        // binding's fallback with UseFallback for bad quality.
        valueNode.PropertyBindings.Add(new PropertyBindingDefinition
        {
            TargetProperty = "text",
            SourceTagId = "{" + ValueParameter + "}",
            Mode = PropertyBindingMode.Direct,
            FallbackValue = "—",
            BadQualityPolicy = BadQualityPolicy.UseFallback,
        });
        valueNode.PropertyBindings.Add(TextColorBinding(style));

        // No binding sets the unit text; the Unit parameter writes "unit.text" directly, and an
        // empty unit stays blank.
        var unitNode = new TextNode("unit")
        {
            X = 8d,
            Y = 70d,
            Width = 84d,
            Height = 22d,
            Text = string.Empty,
            FontSize = 15d,
            HorizontalTextAlignment = NodeHorizontalAlignment.Center,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            TextOverflow = TextOverflowMode.Ellipsis,
            EmptyText = string.Empty,
            FillEnabled = false,
            StrokeEnabled = false,
            SemanticRole = NodeSemanticRole.Label,
        };
        // The unit has no value binding, only its colour follows State.
        unitNode.PropertyBindings.Add(TextColorBinding(style));

        // The label spans the full 100-unit width and is centred, unlike the valve, which splits
        // the row with a position text.
        var labelNode = new TextNode("label")
        {
            X = 0d,
            Y = SymbolHeight,
            Width = SymbolHeight,
            Height = CaptionHeight,
            Text = string.Empty,
            FontSize = 16d,
            HorizontalTextAlignment = NodeHorizontalAlignment.Center,
            VerticalTextAlignment = NodeVerticalAlignment.Center,
            TextOverflow = TextOverflowMode.Ellipsis,
            FillEnabled = false,
            StrokeEnabled = false,
            SemanticRole = NodeSemanticRole.Label,
        };
        labelNode.PropertyBindings.Add(TextColorBinding(style));

        // The bubble is added first and the texts after it, so the letters sit over the filled
        // circle.
        definition.Nodes.Add(bubble);
        definition.Nodes.Add(markerNode);
        definition.Nodes.Add(valueNode);
        definition.Nodes.Add(unitNode);
        definition.Nodes.Add(labelNode);

        // The inline pair sits at the bubble's mid-height, (0,50) and (100,50), like the valve's
        // inlet and outlet.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "inlet",
            DisplayName = "Вход",
            Description = "Process inlet (inline).",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Input,
            Anchor = ComponentPortAnchor.Left,
            MaxConnections = 1,
            X = 0,
            Y = 50d,
            Angle = 180d,
        });

        // X uses SymbolHeight (100), which equals the symbol square's width, so the outlet sits on
        // the right edge.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "outlet",
            DisplayName = "Выход",
            Description = "Process outlet (inline).",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Output,
            Anchor = ComponentPortAnchor.Right,
            MaxConnections = 1,
            X = SymbolHeight,
            Y = 50d,
            Angle = 0d,
        });

        // A side impulse connection below the bubble, separate from the inline
        // process pair above, so an in-line mount exposes both points together.
        definition.Ports.Add(new ComponentPortDefinition
        {
            Id = "process",
            DisplayName = "Отбор",
            Description = "Impulse connection point below the bubble.",
            Kind = ComponentPortKind.Process,
            Direction = ComponentPortDirection.Input,
            Anchor = ComponentPortAnchor.Bottom,
            MaxConnections = 1,
            X = 50d,
            Y = SymbolHeight,
            Angle = 90d,
        });

        // Empty by default; shown by the label node unless ShowLabel is false.
        definition.Parameters.Add(String(LabelParameter, "Обозначение",
            "Tag or name shown under the bubble.", string.Empty, "label.text"));
        // Targets the value node's text binding, so the value arrives through that direct binding
        // and its dash fallbacks.
        definition.Parameters.Add(new ComponentParameterDefinition(ValueParameter, "value.textBinding", string.Empty)
        {
            DisplayName = "Значение",
            Description = "Value slot: bind it to the tag the instrument reads. No unit, scale, range or alarm is derived from it.",
            ValueType = ComponentParameterType.String,
            Direction = ComponentParameterDirection.Input,
        });
        // The default is an empty string, and no code here fills it from the type or the value.
        definition.Parameters.Add(String(UnitParameter, "Единица",
            "Engineering unit, empty until an engineer gives one. It is never derived from a value, a tag name or the instrument type.",
            string.Empty, "unit.text"));
        // "Generic" is both the default and the first option; it matches the "I" rule in the
        // marker binding.
        definition.Parameters.Add(Choice(InstrumentTypeParameter, "Тип прибора",
            "Which measured variable the instrument shows. It changes the type marker only: no unit, range or alarm.",
            "Generic", "Generic", "Pressure", "Temperature", "Flow", "Level"));
        // An empty format is passed through as is and does not change the value's text.
        definition.Parameters.Add(String(DisplayFormatParameter, "Формат",
            "Optional number format for the value, for example '0.0'. Empty is the safe default: the value is shown exactly as the platform formats it, and no precision is invented.",
            string.Empty, "value.valueFormat"));
        definition.Parameters.Add(Boolean(ShowUnitParameter, "Показать единицу",
            "Show the unit line.", "true", "unit.visible"));
        definition.Parameters.Add(Boolean(ShowLabelParameter, "Показать обозначение",
            "Show the label line.", "true", "label.visible"));
        // Six targets: the bubble's fill and stroke bindings and the text colour bindings of all
        // four text nodes, matching the bindings added above.
        definition.Parameters.Add(StateSlot(
            "bubble.fillBinding", "bubble.strokeBinding",
            "marker.textColorBinding", "value.textColorBinding", "unit.textColorBinding", "label.textColorBinding"));

        return definition;
    }

    /// <summary>
    /// A new binding on each call, so each node owns its own instance. Horizontal gives 0, vertical
    /// gives 90, and any other word falls back to 0.
    /// </summary>
    private static PropertyBindingDefinition OrientationBinding()
        => new()
        {
            TargetProperty = "rotation",
            SourceTagId = "{" + OrientationParameter + "}",
            Mode = PropertyBindingMode.Configured,
            ValueRules = new List<PropertyBindingValueRule>
            {
                new PropertyBindingValueRule { SourceValue = Horizontal, Value = "0" },
                new PropertyBindingValueRule { SourceValue = Vertical, Value = "90" },
            },
            FallbackValue = "0",
        };

    /// <summary>
    /// Builds one path layer of a catalog symbol over the full 100x100 square. Its colours start
    /// from the Unknown style until a state arrives.
    /// </summary>
    private static VectorGraphicNode SymbolLayer(
        string id,
        IndustrialSymbolDefinition symbol,
        IndustrialSymbolLayerRole role,
        ProjectStyleProfile style,
        bool fill,
        bool stroke)
    {
        // Takes the first layer with the requested role; if the symbol has none, the path is an
        // empty string and the node is created with nothing to draw.
        var path = symbol.Layers.FirstOrDefault(layer => layer.Role == role)?.PathData ?? string.Empty;
        // Resolved once and used for both initial colours, so fill and stroke come from the same
        // state style.
        var unknown = IndustrialStateStyles.Resolve(IndustrialState.Unknown, style);

        var node = new VectorGraphicNode(id, VectorGraphicKind.Path)
        {
            X = 0d,
            Y = 0d,
            Width = 100d,
            Height = SymbolHeight,
            PathData = path,
            PathViewBoxX = 0d,
            PathViewBoxY = 0d,
            PathViewBoxWidth = 100d,
            PathViewBoxHeight = SymbolHeight,
            FillEnabled = fill,
            Fill = unknown.Fill,
            StrokeEnabled = stroke,
            Stroke = unknown.Stroke,
            StrokeWidth = 3d,
            LineCap = "Round",
            LineJoin = "Round",
        };

        // Adds a binding only for a channel that is enabled, so a stroke-only layer gets no fill
        // binding.
        if (fill)
        {
            node.PropertyBindings.Add(StateBinding("fill", style, s => s.Fill));
        }

        // The stroke binding follows the same rule: it is added only when stroke is true.
        if (stroke)
        {
            node.PropertyBindings.Add(StateBinding("stroke", style, s => s.Stroke));
        }

        return node;
    }

    /// <summary>
    /// The main colour binding. It maps each state word to one field of its style through the given
    /// selector, e.g. "stroke" with s =&gt; s.Stroke. When the value is bad quality or matches no
    /// rule, it uses the BadQuality style's value for that same field.
    /// </summary>
    private static PropertyBindingDefinition StateBinding(string target, ProjectStyleProfile style, Func<IndustrialStateStyle, string> value)
        => new()
        {
            TargetProperty = target,
            SourceTagId = "{" + StateParameter + "}",
            Mode = PropertyBindingMode.Configured,
            ValueRules = IndustrialStateStyles.Rules(style, value),
            FallbackValue = value(IndustrialStateStyles.Resolve(IndustrialState.BadQuality, style)),
            BadQualityPolicy = BadQualityPolicy.UseFallback,
        };

    /// <summary>
    /// Uses the same State mapping, but takes the style's TextColor field.
    /// </summary>
    private static PropertyBindingDefinition TextColorBinding(ProjectStyleProfile style)
        => StateBinding("textColor", style, s => s.TextColor);

    /// <summary>
    /// Creates the State parameter with default "Unknown"; the first target becomes its primary
    /// target and the rest go into Targets. With no targets, the primary target is an empty string.
    /// </summary>
    private static ComponentParameterDefinition StateSlot(params string[] targets)
    {
        var parameter = new ComponentParameterDefinition(StateParameter, targets.FirstOrDefault() ?? string.Empty, "Unknown")
        {
            DisplayName = "Состояние",
            Description = "State slot: bind it to the tag that carries the state. A word like Open or Alarm shows that state; a boolean or a number shows active or inactive, because this platform does not decide what zero means. Leave it unset for Unknown.",
            ValueType = ComponentParameterType.String,
            Direction = ComponentParameterDirection.Input,
        };

        // Skip(1) stops the first target from being added twice, since the constructor already
        // holds it.
        foreach (var target in targets.Skip(1))
        {
            parameter.Targets.Add(target);
        }

        return parameter;
    }

    /// <summary>
    /// Builds a string input whose first target goes to the constructor and the rest go into
    /// Targets. For example, Route gets "route.points" as primary and "flow.points" as extra.
    /// </summary>
    private static ComponentParameterDefinition String(string name, string displayName, string description, string defaultValue, params string[] targets)
    {
        var parameter = new ComponentParameterDefinition(name, targets.FirstOrDefault() ?? string.Empty, defaultValue)
        {
            DisplayName = displayName,
            Description = description,
            ValueType = ComponentParameterType.String,
            Direction = ComponentParameterDirection.Input,
        };

        foreach (var target in targets.Skip(1))
        {
            parameter.Targets.Add(target);
        }

        return parameter;
    }

    /// <summary>
    /// The same as String, except the value type is Integer; the default is still passed as text,
    /// e.g. "40".
    /// </summary>
    private static ComponentParameterDefinition Integer(string name, string displayName, string description, string defaultValue, params string[] targets)
    {
        var parameter = new ComponentParameterDefinition(name, targets.FirstOrDefault() ?? string.Empty, defaultValue)
        {
            DisplayName = displayName,
            Description = description,
            ValueType = ComponentParameterType.Integer,
            Direction = ComponentParameterDirection.Input,
        };

        foreach (var target in targets.Skip(1))
        {
            parameter.Targets.Add(target);
        }

        return parameter;
    }

    /// <summary>
    /// The same shape with type Boolean; defaults are the text "true" or "false".
    /// </summary>
    private static ComponentParameterDefinition Boolean(string name, string displayName, string description, string defaultValue, params string[] targets)
    {
        var parameter = new ComponentParameterDefinition(name, targets.FirstOrDefault() ?? string.Empty, defaultValue)
        {
            DisplayName = displayName,
            Description = description,
            ValueType = ComponentParameterType.Boolean,
            Direction = ComponentParameterDirection.Input,
        };

        foreach (var target in targets.Skip(1))
        {
            parameter.Targets.Add(target);
        }

        return parameter;
    }

    /// <summary>
    /// Has no target, so a choice reaches nodes only through a binding reading "{Name}". The
    /// options appear only in the description text and are not stored as allowed values, so nothing
    /// here checks the default against them.
    /// </summary>
    private static ComponentParameterDefinition Choice(string name, string displayName, string description, string defaultValue, params string[] options)
        => new(name, string.Empty, defaultValue)
        {
            DisplayName = displayName,
            Description = $"{description} One of: {string.Join(", ", options)}.",
            ValueType = ComponentParameterType.String,
            Direction = ComponentParameterDirection.Input,
        };

    /// <summary>
    /// The catalog, as data: one descriptor for each system primitive.
    /// </summary>
    public static IReadOnlyList<IndustrialComponentDescriptor> Catalog { get; } = new IndustrialComponentDescriptor[]
    {
        new(
            ProcessLineId,
            "Process line",
            Category,
            "A process route: a polyline the medium travels along, drawn with "
            + "a configurable thickness and an optional flow indication. State "
            + "is a semantic slot, not a colour.",
            "pipe;line;route;process;flow;трубопровод;линия",
            320,
            24,
            64,
            8,
            new[] { RouteParameter, ThicknessParameter, StateParameter, MediumParameter, ShowFlowParameter, FlowDirectionParameter },
            new[] { StateParameter },
            IndustrialStateStyles.All,
            Array.Empty<string>()),

        new(
            ValveId,
            "Valve (two-way)",
            Category,
            "A two-way valve as one object: body, moving plate, actuator and "
            + "label. Orientation, actuator and position display are parameters; "
            + "State is a semantic slot. The component never writes to a tag.",
            "valve;gate;shutoff;actuator;вентиль;задвижка;клапан;арматура",
            100,
            132,
            32,
            42,
            new[] { LabelParameter, OrientationParameter, StateParameter, ShowActuatorParameter, ShowPositionParameter, PositionParameter, CommandCapabilityParameter },
            new[] { StateParameter, PositionParameter },
            IndustrialStateStyles.All,
            new[] { "None", "OpenClose" }),

        new(
            InstrumentId,
            "Instrument",
            Category,
            "One field instrument for pressure, temperature, flow, level or any "
            + "analogue value: a bubble with a type marker, the value, its unit "
            + "and a label. The unit is never derived from anything.",
            "instrument;transmitter;gauge;sensor;pressure;temperature;flow;level;прибор;датчик",
            100,
            132,
            64,
            80,
            new[] { LabelParameter, ValueParameter, UnitParameter, InstrumentTypeParameter, DisplayFormatParameter, ShowUnitParameter, ShowLabelParameter, StateParameter },
            new[] { ValueParameter, StateParameter },
            IndustrialStateStyles.All,
            Array.Empty<string>()),
    };
}
