/*
 * Checks HMI project models and returns the problems it finds as ModelDiagnostic records, each
 * with a code, a severity, a message and usually the id of the offending object.
 * Validate(MetaProject) walks the project-wide collections and calls Validate(ScreenDefinition)
 * for every screen. It then checks components, faceplates, tags and the references between them.
 * The screen overload can also run alone and starts with ValidateEditorWorkspace. Event handlers
 * are checked in two passes: ValidateEventHandlers checks their shape within one owner, and
 * ValidateEventReferences resolves their targets against the project. The methods keep no state,
 * and each public call builds and returns its own list.
 */
using System.Globalization;

namespace DrareTor.ProjectModel;

public static class ProjectModelValidator
{
    /// <summary>
    /// Validates a free-standing list of actions, such as the actions a command mapping runs. It
    /// wraps them in a synthetic Click handler so the same shape and reference rules as node events
    /// apply. The owner id prefixes every message. Diagnostics come back in this order: unknown
    /// action types, then shape problems, then reference problems.
    /// </summary>
    public static IReadOnlyList<ModelDiagnostic> ValidateActionSequence(
        MetaProject project,
        ScreenDefinition? screen,
        string ownerId,
        IEnumerable<HmiActionDefinition> actions)
    {
        // The input enumerable is read once here. The resulting array feeds both the type check
        // below and the synthetic group, so both passes see the same action objects.
        var copiedActions = actions.Select(HmiAutomationCloner.CloneAction).ToArray();
        // A Click handler with ownerIsScreen false passes MODEL060, because node owners must not
        // use the screen open and close events.
        var events = new[]
        {
            new HmiEventHandlerDefinition
            {
                EventType = HmiEventType.Click,
                Groups = new List<HmiActionGroupDefinition>
                {
                    new()
                    {
                        // The fixed, nonblank group id means MODEL058 never fires for this
                        // synthetic group, so any diagnostics concern the actions themselves.
                        Id = "command_mapping",
                        Actions = copiedActions.ToList()
                    }
                }
            }
        };
        var diagnostics = new List<ModelDiagnostic>();
        // Enum.IsDefined catches numeric values outside HmiActionType, for example an action
        // deserialized with type 999. Such an action still goes through the later passes, where it
        // matches none of the typed cases.
        foreach (var action in copiedActions.Where(action =>
            !Enum.IsDefined(action.ActionType)))
            diagnostics.Add(new(
                "MODEL059",
                DiagnosticSeverity.Error,
                $"Unknown action type on '{ownerId}.{action.Id}'.",
                ownerId));
        ValidateEventHandlers(events, ownerId, diagnostics, false);
        // The screen may be null here; the null-forgiving operator only silences the compiler.
        // ValidateEventReferences handles a null screen for SetFocus by accepting any target,
        // since there is no node list to look the target up in.
        ValidateEventReferences(project, screen!, events, ownerId, diagnostics);
        return diagnostics;
    }

    /// <summary>
    /// Validates one screen on its own: layout, appearance, layers, nodes, screen variables,
    /// parameters, popup window options and the shape of its event handlers. It does not resolve
    /// tags, other screens or assets; Validate(MetaProject) checks those cross references and calls
    /// this method for every screen. It throws ArgumentNullException for a null screen and
    /// otherwise always returns a list, which may be empty.
    /// </summary>
    public static IReadOnlyList<ModelDiagnostic> Validate(ScreenDefinition screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var diagnostics = new List<ModelDiagnostic>();
        // Editor workspace problems are listed first. They carry EDITOR codes rather than MODEL
        // codes, and EDITOR001 and EDITOR004 carry no object id.
        diagnostics.AddRange(ValidateEditorWorkspace(screen.EditorWorkspace));

        if (string.IsNullOrWhiteSpace(screen.Id))
            diagnostics.Add(new("MODEL001", DiagnosticSeverity.Error, "Screen id is required."));
        if (screen.DesignWidth <= 0 || screen.DesignHeight <= 0)
            diagnostics.Add(new(
                "MODEL002",
                DiagnosticSeverity.Error,
                "Screen dimensions must be positive.",
                screen.Id));
        if (screen.GridSize <= 0)
            diagnostics.Add(new("MODEL003", DiagnosticSeverity.Error, "Grid size must be positive.", screen.Id));
        // The gradient check compares two booleans. It fails when exactly one of GradientStart and
        // GradientEnd is set; both blank or both set passes. Border width and corner radius may be
        // zero, but not negative, NaN or infinite.
        if (string.IsNullOrWhiteSpace(screen.BackgroundColor)
            || string.IsNullOrWhiteSpace(screen.BorderColor)
            || screen.BorderWidth < 0 || !double.IsFinite(screen.BorderWidth)
            || screen.CornerRadius < 0 || !double.IsFinite(screen.CornerRadius)
            || !double.IsFinite(screen.GradientAngle)
            || string.IsNullOrWhiteSpace(screen.GradientStart)
                != string.IsNullOrWhiteSpace(screen.GradientEnd))
            diagnostics.Add(new(
                "MODEL021",
                DiagnosticSeverity.Error,
                $"Screen '{screen.Id}' appearance settings are invalid.",
                screen.Id));
        // A screen without layers is an error. It also means that every node on the screen
        // additionally reports a missing layer under MODEL041.
        if (screen.Layers.Count == 0)
            diagnostics.Add(new(
                "MODEL039",
                DiagnosticSeverity.Error,
                $"Screen '{screen.Id}' must contain at least one layer.",
                screen.Id));
        // Duplicate checks group ids with ordinal comparison, so "Main" and "main" are distinct.
        // One diagnostic is raised per duplicated id, not per extra copy: three layers with id
        // "L1" yield a single MODEL040.
        foreach (var group in screen.Layers.GroupBy(
            layer => layer.Id,
            StringComparer.Ordinal).Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "MODEL040",
                DiagnosticSeverity.Error,
                $"Layer id '{group.Key}' is duplicated.",
                group.Key));

        foreach (var group in screen.Nodes.GroupBy(
            node => node.Id,
            StringComparer.Ordinal).Where(group => group.Count() > 1))
        {
            diagnostics.Add(new(
                "MODEL004",
                DiagnosticSeverity.Error,
                $"Node id '{group.Key}' is duplicated.",
                group.Key));
        }
        // This catches duplicates within this screen only. Validate(MetaProject) separately checks
        // variable ids across all screens and the project-level variables.
        foreach (var group in screen.HmiVariables
            .GroupBy(variable => variable.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "MODEL056",
                DiagnosticSeverity.Error,
                $"Screen HMI variable id '{group.Key}' is duplicated.",
                group.Key));
        // A screen variable must have an id and a name and use Screen scope. Its ScreenId must
        // also match this screen's id exactly (ordinal), so a variable copied from another screen
        // without updating ScreenId fails here.
        foreach (var variable in screen.HmiVariables.Where(variable =>
            string.IsNullOrWhiteSpace(variable.Id)
            || string.IsNullOrWhiteSpace(variable.Name)
            || variable.Scope != HmiVariableScope.Screen
            || !string.Equals(
                variable.ScreenId,
                screen.Id,
                StringComparison.Ordinal)))
            diagnostics.Add(new(
                "MODEL061",
                DiagnosticSeverity.Error,
                $"Screen '{screen.Id}' contains an invalid HMI variable " +
                $"'{variable.Id}'.",
                screen.Id));
        // SystemVariableCatalog.IsReservedId decides what counts as reserved. The same check runs
        // on project variables and on tags in Validate(MetaProject).
        foreach (var variable in screen.HmiVariables.Where(variable =>
            SystemVariableCatalog.IsReservedId(variable.Id)))
            diagnostics.Add(new(
                "MODEL067",
                DiagnosticSeverity.Error,
                $"HMI variable id '{variable.Id}' uses the reserved " +
                "'SYS.' namespace.",
                variable.Id));
        // Parameters must be unique both by id and by name. Both passes attach the screen id
        // rather than the parameter's own id.
        foreach (var group in screen.Parameters.GroupBy(
            parameter => parameter.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "MODEL086",
                DiagnosticSeverity.Error,
                $"Screen parameter id '{group.Key}' is duplicated.",
                screen.Id));
        foreach (var group in screen.Parameters.GroupBy(
            parameter => parameter.Name, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "MODEL086",
                DiagnosticSeverity.Error,
                $"Screen parameter name '{group.Key}' is duplicated.",
                screen.Id));
        // A parameter fails when its id or name is blank, or its data type or direction is not a
        // defined enum value. It also fails when a nonempty default cannot be converted to its
        // type, which is first mapped to a tag data type. For example, a Double parameter with
        // default "abc" fails conversion and reports MODEL087.
        foreach (var parameter in screen.Parameters)
        {
            if (string.IsNullOrWhiteSpace(parameter.Id)
                || string.IsNullOrWhiteSpace(parameter.Name)
                || !Enum.IsDefined(parameter.DataType)
                || !Enum.IsDefined(parameter.Direction)
                || (!string.IsNullOrEmpty(parameter.DefaultValue)
                    && !ValueConversionSemantics.TryConvert(
                        parameter.DefaultValue,
                        ToTagDataType(parameter.DataType),
                        out _,
                        out _)))
                diagnostics.Add(new(
                    "MODEL087",
                    DiagnosticSeverity.Error,
                    $"Screen '{screen.Id}' contains an invalid parameter " +
                    $"'{parameter.Id}'.",
                    screen.Id));
        }
        // Window options are examined only for Popup and Common screens. Overlay opacity must lie
        // in [0,1] and the minimum size must be positive. An optional maximum must be finite and
        // not below its minimum, and Manual position needs both InitialX and InitialY. Example:
        // MinWidth 200 with MaxWidth 150 fails.
        if (screen.Kind is ScreenKind.Popup or ScreenKind.Common
            && (!Enum.IsDefined(screen.PopupOptions.Position)
                || string.IsNullOrWhiteSpace(
                    screen.PopupOptions.OverlayColor)
                || !double.IsFinite(
                    screen.PopupOptions.OverlayOpacity)
                || screen.PopupOptions.OverlayOpacity is < 0 or > 1
                || !double.IsFinite(screen.PopupOptions.MinWidth)
                || screen.PopupOptions.MinWidth <= 0
                || !double.IsFinite(screen.PopupOptions.MinHeight)
                || screen.PopupOptions.MinHeight <= 0
                || (screen.PopupOptions.InitialX is { } popupX
                    && !double.IsFinite(popupX))
                || (screen.PopupOptions.InitialY is { } popupY
                    && !double.IsFinite(popupY))
                || (screen.PopupOptions.MaxWidth is { } maxWidth
                    && (!double.IsFinite(maxWidth)
                        || maxWidth < screen.PopupOptions.MinWidth))
                || (screen.PopupOptions.MaxHeight is { } maxHeight
                    && (!double.IsFinite(maxHeight)
                        || maxHeight < screen.PopupOptions.MinHeight))
                || (screen.PopupOptions.Position == PopupPosition.Manual
                    && (screen.PopupOptions.InitialX is null
                        || screen.PopupOptions.InitialY is null))))
            diagnostics.Add(new(
                "MODEL088",
                DiagnosticSeverity.Error,
                $"Popup screen '{screen.Id}' has invalid window options.",
                screen.Id));
        // ownerIsScreen true means the screen may carry only ScreenOpened and ScreenClosed
        // handlers, and any other event type on it is reported.
        ValidateEventHandlers(
            screen.EventHandlers,
            screen.Id,
            diagnostics,
            true);

        // Each per-node rule below adds at most one diagnostic, but the rules are independent, so
        // one node can produce several diagnostics at once.
        foreach (var node in screen.Nodes)
        {
            // The layer match uses the string != operator, which compares ordinally, so layer ids
            // must match exactly in case.
            if (screen.Layers.All(layer => layer.Id != node.LayerId))
                diagnostics.Add(new(
                    "MODEL041",
                    DiagnosticSeverity.Error,
                    $"Node '{node.Id}' references missing layer '{node.LayerId}'.",
                    node.Id));
            if (node.Width <= 0 || node.Height <= 0)
                diagnostics.Add(new(
                    "MODEL006",
                    DiagnosticSeverity.Error,
                    $"Node '{node.Id}' dimensions must be positive.",
                    node.Id));
            // Each opacity must be in [0,1]. Scales may be negative but not zero, font size must
            // be positive, BlinkDurationMs has a floor of 100 ms, and TabIndex must be
            // nonnegative. Every double is also checked for NaN and infinity, because comparisons
            // with NaN are always false and would otherwise slip past the range tests.
            if (!double.IsFinite(node.Rotation) || !double.IsFinite(node.ScaleX)
                || node.ScaleX == 0 || !double.IsFinite(node.ScaleY)
                || node.ScaleY == 0 || !double.IsFinite(node.Opacity)
                || node.Opacity is < 0 or > 1
                || !double.IsFinite(node.FillOpacity)
                || node.FillOpacity is < 0 or > 1
                || !double.IsFinite(node.StrokeOpacity)
                || node.StrokeOpacity is < 0 or > 1
                || !double.IsFinite(node.TextOpacity)
                || node.TextOpacity is < 0 or > 1
                || !double.IsFinite(node.StrokeWidth)
                || node.StrokeWidth < 0
                || !double.IsFinite(node.FontSize) || node.FontSize <= 0
                || !double.IsFinite(node.ShadowSize) || node.ShadowSize < 0
                || node.TabIndex < 0 || node.BlinkDurationMs < 100
                || !double.IsFinite(node.DisabledOpacity)
                || node.DisabledOpacity is < 0 or > 1)
                diagnostics.Add(new(
                    "MODEL045",
                    DiagnosticSeverity.Error,
                    $"Node '{node.Id}' appearance settings are invalid.",
                    node.Id));
            // Marquee speed must be positive and the delay nonnegative. Both are checked for every
            // text node, whether or not it scrolls.
            if (node is TextNode textNode
                && (!double.IsFinite(textNode.MarqueeSpeed)
                    || textNode.MarqueeSpeed <= 0
                    || !double.IsFinite(textNode.MarqueeDelay)
                    || textNode.MarqueeDelay < 0))
                diagnostics.Add(new(
                    "MODEL047",
                    DiagnosticSeverity.Error,
                    $"Text component '{node.Id}' marquee settings are invalid.",
                    node.Id));
            // Endpoint marker sizes are checked on every VectorGraphicNode regardless of graphic
            // kind, and each must be at least 2.
            if (node is VectorGraphicNode endpointVector
                && (!double.IsFinite(endpointVector.StartEndpointSize)
                    || endpointVector.StartEndpointSize < 2
                    || !double.IsFinite(endpointVector.EndEndpointSize)
                    || endpointVector.EndEndpointSize < 2))
                diagnostics.Add(new(
                    "MODEL081",
                    DiagnosticSeverity.Error,
                    $"Line '{node.Id}' endpoint marker sizes must be at least 2.",
                    node.Id));
            // Only Path graphics need path data and a view box with positive width and height. The
            // view box origin may be any finite value, including a negative one.
            if (node is VectorGraphicNode path
                && path.GraphicKind == VectorGraphicKind.Path
                && (string.IsNullOrWhiteSpace(path.PathData)
                    || !double.IsFinite(path.PathViewBoxX)
                    || !double.IsFinite(path.PathViewBoxY)
                    || !double.IsFinite(path.PathViewBoxWidth)
                    || path.PathViewBoxWidth <= 0
                    || !double.IsFinite(path.PathViewBoxHeight)
                    || path.PathViewBoxHeight <= 0))
                diagnostics.Add(new(
                    "MODEL082",
                    DiagnosticSeverity.Error,
                    $"Vector path '{node.Id}' must contain path data and a positive view box.",
                    node.Id));

            // A gauge with Minimum 0 and Maximum 0 fails, because the maximum must be strictly
            // greater than the minimum.
            if (node is GaugeNode gauge && gauge.Maximum <= gauge.Minimum)
                diagnostics.Add(new(
                    "MODEL007",
                    DiagnosticSeverity.Error,
                    $"Gauge '{node.Id}' maximum must be greater than minimum.",
                    node.Id));
            (double? Minimum, double? Maximum, double Step)? numericRange = node switch
            {
                InputNode { InputKind: InputKind.NumericInput } input =>
                    (input.Minimum, input.Maximum, input.Step),
                SliderNode slider => (slider.Minimum,
                    slider.Maximum, slider.Step),
                RangeSliderNode rangeSlider => (rangeSlider.Minimum,
                    rangeSlider.Maximum, rangeSlider.Step),
                ProgressNode progress => (progress.Minimum,
                    progress.Maximum, 1.0),
                NeedleGaugeNode needleGauge => (needleGauge.Minimum,
                    needleGauge.Maximum, 1.0),
                _ => null
            };
            // numericRange holds the minimum, maximum and step for node types that have a numeric
            // range. Progress bars and needle gauges get a fixed step of 1.0, so only their bounds
            // are really tested. Numeric input bounds are nullable: a missing bound passes, while
            // a set one must be finite. With both present, Minimum 10 and Maximum 10 fails, and
            // Step 0 fails.
            if (numericRange is { } numeric
                && ((numeric.Minimum is { } numericMinimum
                        && !double.IsFinite(numericMinimum))
                    || (numeric.Maximum is { } numericMaximum
                        && !double.IsFinite(numericMaximum))
                    || !double.IsFinite(numeric.Step)
                    || (numeric.Minimum is { } lowerBound
                        && numeric.Maximum is { } upperBound
                        && upperBound <= lowerBound)
                    || numeric.Step <= 0))
                diagnostics.Add(new(
                    "MODEL046",
                    DiagnosticSeverity.Error,
                    $"Component '{node.Id}' numeric range is invalid.",
                    node.Id));
            // Progress thresholds must satisfy minimum <= warning <= alarm <= maximum. Example:
            // range 0..100 with warning 80 and alarm 90 passes. An alarm of 120 breaks the upper
            // bound, and a warning of -5 breaks the lower one.
            if (node is ProgressNode range
                && (!double.IsFinite(range.WarningThreshold)
                    || !double.IsFinite(range.AlarmThreshold)
                    || range.WarningThreshold < range.Minimum
                    || range.AlarmThreshold < range.WarningThreshold
                    || range.AlarmThreshold > range.Maximum))
                diagnostics.Add(new(
                    "MODEL047",
                    DiagnosticSeverity.Error,
                    $"Progress component '{node.Id}' thresholds are invalid.",
                    node.Id));
            // Progress scales allow 1 to 50 major divisions and 0 to 20 minor divisions, both
            // inclusive.
            if (node is ProgressNode divisions
                && (divisions.MajorDivisions is < 1 or > 50
                    || divisions.MinorDivisions is < 0 or > 20))
                diagnostics.Add(new(
                    "MODEL080",
                    DiagnosticSeverity.Error,
                    $"Progress component '{node.Id}' scale divisions are invalid.",
                    node.Id));
            // A needle gauge needs at least one major division and no negative minor divisions. It
            // also needs a nonzero sweep, meaning EndAngle differs from StartAngle, and 0 to 12
            // decimals.
            if (node is NeedleGaugeNode needleScale
                && (needleScale.MajorDivisions <= 0
                    || needleScale.MinorDivisions < 0
                    || needleScale.EndAngle == needleScale.StartAngle
                    || needleScale.Decimals is < 0 or > 12))
                diagnostics.Add(new(
                    "MODEL048",
                    DiagnosticSeverity.Error,
                    $"Needle gauge '{node.Id}' scale settings are invalid.",
                    node.Id));
            // Uses the same threshold ordering rule as progress components, but under its own code
            // and with the rule spelled out in the message.
            if (node is NeedleGaugeNode needle
                && (!double.IsFinite(needle.WarningThreshold)
                    || !double.IsFinite(needle.AlarmThreshold)
                    || needle.WarningThreshold < needle.Minimum
                    || needle.AlarmThreshold < needle.WarningThreshold
                    || needle.AlarmThreshold > needle.Maximum))
                diagnostics.Add(new(
                    "MODEL078",
                    DiagnosticSeverity.Error,
                    $"Needle gauge '{node.Id}' thresholds must satisfy " +
                    "minimum <= warning <= alarm <= maximum.",
                    node.Id));
            // && binds tighter than ||, so the condition reads as the slider checks OR the range
            // slider checks. Thumb sizes must be finite, with positive width and nonnegative
            // corner radius and stroke. Precision 0..12 is checked only for range sliders.
            if (node is SliderNode sliderAppearance
                && (!double.IsFinite(sliderAppearance.ThumbWidth)
                    || sliderAppearance.ThumbWidth <= 0
                    || !double.IsFinite(sliderAppearance.ThumbCornerRadius)
                    || sliderAppearance.ThumbCornerRadius < 0
                    || !double.IsFinite(sliderAppearance.ThumbStrokeWidth)
                    || sliderAppearance.ThumbStrokeWidth < 0)
                || node is RangeSliderNode rangeAppearance
                && (!double.IsFinite(rangeAppearance.ThumbWidth)
                    || rangeAppearance.ThumbWidth <= 0
                    || !double.IsFinite(rangeAppearance.ThumbCornerRadius)
                    || rangeAppearance.ThumbCornerRadius < 0
                    || !double.IsFinite(rangeAppearance.ThumbStrokeWidth)
                    || rangeAppearance.ThumbStrokeWidth < 0
                    || rangeAppearance.Precision is < 0 or > 12))
                diagnostics.Add(new(
                    "MODEL049",
                    DiagnosticSeverity.Error,
                    $"Slider '{node.Id}' appearance settings are invalid.",
                    node.Id));
            // The refresh interval must lie in 100..60000 ms inclusive, the same bounds used for
            // tag and connection polling.
            if (node is EventIndicatorNode eventIndicator
                && eventIndicator.RefreshIntervalMs is < 100 or > 60000)
                diagnostics.Add(new(
                    "MODEL050",
                    DiagnosticSeverity.Error,
                    $"Event indicator '{node.Id}' refresh interval must be between 100 and 60000 ms.",
                    node.Id));
            // A menu component must name a menu and use defined enum values. Its spacing, indent
            // and border width must be finite and nonnegative, and its colors nonblank. Whether
            // MenuId refers to an existing menu is checked later in Validate(MetaProject) as
            // MODEL097.
            if (node is NavigationMenuNode navigation
                && (string.IsNullOrWhiteSpace(navigation.MenuId)
                    || !Enum.IsDefined(navigation.Orientation)
                    || !Enum.IsDefined(navigation.Presentation)
                    || !Enum.IsDefined(navigation.SubmenuMode)
                    || !double.IsFinite(navigation.ItemSpacing)
                    || navigation.ItemSpacing < 0
                    || !double.IsFinite(navigation.Indent)
                    || navigation.Indent < 0
                    || !double.IsFinite(navigation.BorderWidth)
                    || navigation.BorderWidth < 0
                    || string.IsNullOrWhiteSpace(navigation.ItemColor)
                    || string.IsNullOrWhiteSpace(navigation.HoverColor)
                    || string.IsNullOrWhiteSpace(navigation.ActiveColor)
                    || string.IsNullOrWhiteSpace(navigation.BorderColor)))
                diagnostics.Add(new(
                    "MODEL089",
                    DiagnosticSeverity.Error,
                    $"Navigation menu component '{node.Id}' settings are " +
                    "invalid.",
                    node.Id));
            // Each target property may be bound only once per node. Grouping ignores case, so
            // "Fill" and "fill" count as the same property.
            foreach (var group in node.PropertyBindings.GroupBy(
                binding => binding.TargetProperty, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1))
                diagnostics.Add(new("MODEL051", DiagnosticSeverity.Error,
                    $"Node '{node.Id}' has more than one binding for property '{group.Key}'.", node.Id));
            foreach (var binding in node.PropertyBindings)
            {
                // A binding without a supported target or a source id gets MODEL052 and skips the
                // mapping checks, so one binding never reports both MODEL052 and MODEL053.
                if (string.IsNullOrWhiteSpace(binding.TargetProperty)
                    || !PropertyBindingSemantics.IsSupportedTarget(binding.TargetProperty)
                    || string.IsNullOrWhiteSpace(binding.SourceTagId))
                    diagnostics.Add(new("MODEL052", DiagnosticSeverity.Error,
                        $"Node '{node.Id}' has an invalid dynamic property binding.", node.Id));
                else
                {
                    // Each mode has its own shape rule. RangeMap needs at least one rule, finite
                    // bounds where set, Minimum not above Maximum, and a value; a rule 50..20
                    // fails. BitMaskMap rejects an AllSet rule with mask 0. Gradient needs finite
                    // bounds with the maximum above the minimum, a color target and CSS colors at
                    // both ends. Modes not listed, such as Direct, have no mapping rule here.
                    var hasInvalidMapping = binding.Mode switch
                    {
                        PropertyBindingMode.BooleanMap => string.IsNullOrWhiteSpace(binding.TrueValue)
                            || string.IsNullOrWhiteSpace(binding.FalseValue),
                        PropertyBindingMode.RangeMap => binding.RangeRules.Count == 0
                            || binding.RangeRules.Any(rule => rule.Minimum is { } minimum
                                    && !double.IsFinite(minimum)
                                || rule.Maximum is { } maximum
                                    && !double.IsFinite(maximum)
                                || rule.Minimum is { } currentMinimum
                                    && rule.Maximum is { } currentMaximum
                                    && currentMinimum > currentMaximum
                                || string.IsNullOrWhiteSpace(rule.Value)),
                        PropertyBindingMode.ValueMap => binding.ValueRules.Count == 0
                            || binding.ValueRules.Any(rule => string.IsNullOrWhiteSpace(rule.SourceValue)
                                || string.IsNullOrWhiteSpace(rule.Value)),
                        PropertyBindingMode.BitMaskMap => binding.BitMaskRules.Count == 0
                            || binding.BitMaskRules.Any(rule => string.IsNullOrWhiteSpace(rule.Value)
                                || rule.MatchMode == BitMaskMatchMode.AllSet && rule.Mask == 0),
                        PropertyBindingMode.Gradient => !double.IsFinite(binding.GradientMinimum)
                            || !double.IsFinite(binding.GradientMaximum)
                            || binding.GradientMaximum <= binding.GradientMinimum
                            || !PropertyBindingSemantics.IsColorTarget(binding.TargetProperty)
                            || !PropertyBindingSemantics.IsCssColor(binding.GradientStart)
                            || !PropertyBindingSemantics.IsCssColor(binding.GradientEnd),
                        _ => false
                    };
                    // Even when the mapping shape is fine, every output value must parse as the
                    // target property's kind, which BindingOutputsAreValid checks.
                    if (hasInvalidMapping || !BindingOutputsAreValid(binding))
                        diagnostics.Add(new("MODEL053", DiagnosticSeverity.Error,
                            $"Binding for '{node.Id}.{binding.TargetProperty}' has invalid mapping settings.",
                            node.Id));
                }
            }
            // Node handlers run with ownerIsScreen false, so a ScreenOpened or ScreenClosed
            // handler on a node is reported.
            ValidateEventHandlers(
                node.EventHandlers,
                node.Id,
                diagnostics,
                false);
        }

        return diagnostics;
    }

    /// <summary>
    /// Validates a whole project. It checks id uniqueness per collection, project variables, the
    /// default and common screens, navigation menus, folders, connections, devices and runtime
    /// targets. It then checks every screen through Validate(ScreenDefinition), followed by
    /// components, faceplates, tags, bindings and folder scoping. Diagnostics are appended in that
    /// order into one list and nothing stops early, so a broken project reports all its problems
    /// together. A null project throws ArgumentNullException.
    /// </summary>
    public static IReadOnlyList<ModelDiagnostic> Validate(MetaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var diagnostics = new List<ModelDiagnostic>();
        // AddDuplicateDiagnostics reports each duplicated id once under the given code, comparing
        // ordinally.
        AddDuplicateDiagnostics(
            project.Screens.Select(item => item.Id),
            "screen",
            "MODEL008",
            diagnostics);
        AddDuplicateDiagnostics(
            project.Components.Select(item => item.Id),
            "component",
            "MODEL009",
            diagnostics);
        AddDuplicateDiagnostics(
            project.Tags.Select(item => item.Id),
            "tag",
            "MODEL010",
            diagnostics);
        AddDuplicateDiagnostics(
            project.Folders.Select(item => item.Id), "folder",
            "MODEL022", diagnostics);
        AddDuplicateDiagnostics(
            project.Connections.Select(item => item.Id), "connection",
            "MODEL023", diagnostics);
        AddDuplicateDiagnostics(
            project.Devices.Select(item => item.Id), "device",
            "MODEL024", diagnostics);
        AddDuplicateDiagnostics(
            project.Faceplates.Select(item => item.Id), "faceplate",
            "MODEL025", diagnostics);
        AddDuplicateDiagnostics(
            project.Assets.Select(item => item.Id),
            "asset", "MODEL026", diagnostics);
        AddDuplicateDiagnostics(
            project.RuntimeTargets.Select(item => item.Id), "runtime target",
            "MODEL065", diagnostics);
        AddDuplicateDiagnostics(
            project.NavigationMenus.Select(item => item.Id),
            "navigation menu",
            "MODEL090",
            diagnostics);
        // HMI variable ids must be unique across the project-level variables and all screens
        // combined, so the same id on two different screens is a duplicate. A duplicate inside one
        // screen also appears here, in addition to the per-screen report.
        AddDuplicateDiagnostics(
            project.HmiVariables.Concat(project.Screens.SelectMany(
                screen => screen.HmiVariables)).ToArray().Select(item => item.Id),
            "HMI variable",
            "MODEL056",
            diagnostics);
        // Components and faceplates share an id space, as the message explains. Each faceplate is
        // compared against the first component with an equal id.
        foreach (var faceplate in project.Faceplates)
        {
            var component = project.Components.FirstOrDefault(item =>
                string.Equals(item.Id, faceplate.Id, StringComparison.Ordinal));
            if (component is not null)
                diagnostics.Add(new(
                    "MODEL005", DiagnosticSeverity.Error,
                    $"Id '{faceplate.Id}' is used by both component " +
                    $"'{component.Name}' and faceplate '{faceplate.Name}'. " +
                    "They share one lookup during component resolution, so " +
                    "their ids must differ.", faceplate.Id));
        }
        // Project variables mirror the screen rule: they must have an id and a name, use Project
        // scope, and leave ScreenId blank.
        foreach (var variable in project.HmiVariables.Where(variable =>
            string.IsNullOrWhiteSpace(variable.Id)
            || string.IsNullOrWhiteSpace(variable.Name)
            || variable.Scope != HmiVariableScope.Project
            || !string.IsNullOrWhiteSpace(variable.ScreenId)))
            diagnostics.Add(new(
                "MODEL062",
                DiagnosticSeverity.Error,
                "Project HMI variable '" + variable.Id + "' is invalid.",
                variable.Id));
        foreach (var variable in project.HmiVariables.Where(variable =>
            SystemVariableCatalog.IsReservedId(variable.Id)))
            diagnostics.Add(new(
                "MODEL067",
                DiagnosticSeverity.Error,
                $"HMI variable id '{variable.Id}' uses the reserved " +
                "'SYS.' namespace.",
                variable.Id));
        foreach (var variable in project.Tags.Where(tag =>
            SystemVariableCatalog.IsReservedId(tag.Id)))
            diagnostics.Add(new(
                "MODEL067",
                DiagnosticSeverity.Error,
                $"Tag id '{variable.Id}' uses the reserved " +
                "'SYS.' namespace.",
                variable.Id));
        // The default screen is required only when the project has screens. It must then exist and
        // be Standard, so a popup or common screen cannot be the default screen.
        if (project.Screens.Count > 0)
        {
            var defaultScreen = project.FindScreen(project.DefaultScreenId);
            if (defaultScreen is null || defaultScreen.Kind != ScreenKind.Standard)
                diagnostics.Add(new("MODEL027", DiagnosticSeverity.Error,
                    $"Default screen '{project.DefaultScreenId}' must exist and be a standard screen.",
                    project.DefaultScreenId));
        }
        // A common screen id is optional, but when given it must resolve to a screen of kind
        // Common.
        if (!string.IsNullOrWhiteSpace(project.CommonScreenId))
        {
            var commonScreen = project.FindScreen(project.CommonScreenId);
            if (commonScreen is null || commonScreen.Kind != ScreenKind.Common)
                diagnostics.Add(new(
                    "MODEL091",
                    DiagnosticSeverity.Error,
                    $"Common screen '{project.CommonScreenId}' must exist " +
                    "and have kind Common.",
                    project.CommonScreenId));
        }
        if (!string.IsNullOrWhiteSpace(project.DefaultNavigationMenuId)
            && project.FindNavigationMenu(
                project.DefaultNavigationMenuId) is null)
            diagnostics.Add(new(
                "MODEL092",
                DiagnosticSeverity.Error,
                $"Default navigation menu '" +
                $"{project.DefaultNavigationMenuId}' does not exist.",
                project.DefaultNavigationMenuId));
        // Each menu is checked for unique item ids and valid settings. Each item is then checked
        // for a valid parent, target and icon, and for an acyclic parent chain.
        foreach (var menu in project.NavigationMenus)
        {
            AddDuplicateDiagnostics(
                menu.Items.Select(item => item.Id),
                $"item in navigation menu '{menu.Id}'",
                "MODEL093",
                diagnostics);
            if (string.IsNullOrWhiteSpace(menu.Id)
                || string.IsNullOrWhiteSpace(menu.Name)
                || !Enum.IsDefined(menu.Orientation)
                || !Enum.IsDefined(menu.Presentation)
                || !Enum.IsDefined(menu.SubmenuMode)
                || !double.IsFinite(menu.BorderWidth)
                || menu.BorderWidth < 0
                || !double.IsFinite(menu.CornerRadius)
                || menu.CornerRadius < 0
                || !double.IsFinite(menu.ItemSpacing)
                || menu.ItemSpacing < 0
                || !double.IsFinite(menu.Indent)
                || menu.Indent < 0)
                diagnostics.Add(new(
                    "MODEL094",
                    DiagnosticSeverity.Error,
                    $"Navigation menu '{menu.Id}' settings are invalid.",
                    menu.Id));
            foreach (var item in menu.Items)
            {
                // A blank ParentId marks a top-level item. Otherwise the parent must be found in
                // the same menu by exact id.
                var parent = string.IsNullOrWhiteSpace(item.ParentId)
                    ? null
                    : menu.Items.FirstOrDefault(candidate =>
                        candidate.Id == item.ParentId);
                // What counts as a valid target depends on the item kind. Sections and separators
                // must have none, Screen items need a Standard screen, and Popup items need a
                // Popup or Common screen. Action items need any nonblank text, and ExternalLink
                // items an absolute URI. An undefined kind yields false, and the check below
                // reports that too.
                var validTarget = item.Kind switch
                {
                    NavigationItemKind.Section or
                    NavigationItemKind.Separator =>
                        string.IsNullOrWhiteSpace(item.Target),
                    NavigationItemKind.Screen =>
                        project.FindScreen(item.Target)?.Kind
                        == ScreenKind.Standard,
                    NavigationItemKind.Popup =>
                        project.FindScreen(item.Target)?.Kind is
                        ScreenKind.Popup or ScreenKind.Common,
                    NavigationItemKind.Action =>
                        !string.IsNullOrWhiteSpace(item.Target),
                    NavigationItemKind.ExternalLink =>
                        Uri.TryCreate(
                            item.Target,
                            UriKind.Absolute,
                            out _),
                    _ => false
                };
                if (string.IsNullOrWhiteSpace(item.Id)
                    || !Enum.IsDefined(item.Kind)
                    || (!string.IsNullOrWhiteSpace(item.ParentId)
                        && parent is null)
                    || !validTarget
                    || (!string.IsNullOrWhiteSpace(item.IconAssetId)
                        && project.Assets.All(asset =>
                            asset.Id != item.IconAssetId)))
                    diagnostics.Add(new(
                        "MODEL095",
                        DiagnosticSeverity.Error,
                        $"Navigation item '{menu.Id}.{item.Id}' has an " +
                        "invalid parent, target, or icon.",
                        item.Id));

                // Walks up from the item and records each id it sees; revisiting one means a loop.
                // Example: A's parent is B and B's parent is A. Starting at A the set holds {A}, B
                // is added, then A fails to add and the cycle is reported. Each item on or leading
                // into the loop reports itself. A missing parent ends the walk silently, since
                // MODEL095 already covers it.
                var ancestorIds = new HashSet<string>(
                    new[] { item.Id },
                    StringComparer.Ordinal);
                var cursor = item;
                while (!string.IsNullOrWhiteSpace(cursor.ParentId))
                {
                    var ancestor = menu.Items.FirstOrDefault(candidate =>
                        candidate.Id == cursor.ParentId);
                    if (ancestor is null)
                        break;
                    if (!ancestorIds.Add(ancestor.Id))
                    {
                        diagnostics.Add(new(
                            "MODEL096",
                            DiagnosticSeverity.Error,
                            $"Navigation item '{menu.Id}.{item.Id}' has a " +
                            "circular parent chain.",
                            item.Id));
                        break;
                    }
                    cursor = ancestor;
                }
            }
        }

        // Each folder is checked for scope rules, references to devices and channels, parent
        // consistency and circular parent chains.
        foreach (var folder in project.Folders)
        {
            // Device and channel scoping is reserved for tag folders, so a screen or asset folder
            // that names a DeviceId or ConnectionId fails.
            if (folder.Area != ProjectFolderArea.Tags
                && (!string.IsNullOrWhiteSpace(folder.DeviceId)
                    || !string.IsNullOrWhiteSpace(folder.ConnectionId)))
                diagnostics.Add(new("MODEL073", DiagnosticSeverity.Error,
                    "Only tag folders may be scoped to a device or protocol channel ('" + folder.Id + "').",
                    folder.Id));
            if (folder.Area == ProjectFolderArea.Tags
                && folder.DeviceId is { Length: > 0 } folderDeviceId
                && project.FindDevice(folderDeviceId) is null)
                diagnostics.Add(new("MODEL074", DiagnosticSeverity.Error,
                    $"Tag folder '{folder.Id}' references missing device '{folderDeviceId}'.",
                    folder.Id));
            // The connection is looked up for folders of any area, but it is used only for tag
            // folders in the two checks below.
            var connection = folder.ConnectionId is { Length: > 0 } connectionId
                ? project.FindConnection(connectionId) : null;
            if (folder.Area == ProjectFolderArea.Tags
                && folder.ConnectionId is { Length: > 0 } missingConnectionId
                && connection is null)
                diagnostics.Add(new("MODEL075", DiagnosticSeverity.Error,
                    $"Tag folder '{folder.Id}' references missing protocol channel '{missingConnectionId}'.",
                    folder.Id));
            // When a tag folder names both a device and a channel, the channel must belong to that
            // device, compared by exact DeviceId.
            if (folder.Area == ProjectFolderArea.Tags && connection is not null
                && folder.DeviceId is { Length: > 0 } expectedDeviceId
                && !string.Equals(connection.DeviceId, expectedDeviceId, StringComparison.Ordinal))
                diagnostics.Add(new("MODEL076", DiagnosticSeverity.Error,
                    $"Tag folder '{folder.Id}' channel does not belong to device '{expectedDeviceId}'.",
                    folder.Id));
            // A child folder needs an existing parent in the same area with identical device and
            // channel scope. For example, a tag folder scoped to device D1 cannot sit under an
            // unscoped tag folder, because null and "D1" differ.
            if (folder.ParentId is not null)
            {
                var parent = project.FindFolder(folder.ParentId);
                if (parent is null || parent.Area != folder.Area
                    || !string.Equals(parent.DeviceId, folder.DeviceId, StringComparison.Ordinal)
                    || !string.Equals(parent.ConnectionId, folder.ConnectionId, StringComparison.Ordinal))
                    diagnostics.Add(new("MODEL028", DiagnosticSeverity.Error,
                        $"Folder '{folder.Id}' references an invalid parent '{folder.ParentId}'.", folder.Id));
            }
            // This is the same cycle walk as for menu items, seeded with the folder's own id. The
            // walk stops at a missing parent, which MODEL028 already reports.
            var seen = new HashSet<string>(new[] { folder.Id }, StringComparer.Ordinal);
            var cursor = folder;
            while (cursor.ParentId is not null && project.FindFolder(cursor.ParentId) is { } parent)
            {
                if (!seen.Add(parent.Id))
                {
                    diagnostics.Add(new("MODEL029", DiagnosticSeverity.Error,
                        "Folder '" + folder.Id + "' has a circular parent chain.", folder.Id));
                    break;
                }
                cursor = parent;
            }
        }
        // Connection settings depend on the protocol. Modbus TCP needs a host, taken from the
        // linked device first and then from the connection, plus a port in 1..65535 and a unit id
        // in 1..247. OPC UA needs an absolute endpoint URL with scheme opc.tcp. Every protocol
        // needs positive timeouts, a poll interval of 100..60000 ms, and a nonnegative retry count
        // and reconnect delay.
        foreach (var connection in project.Connections)
        {
            var device = string.IsNullOrWhiteSpace(connection.DeviceId)
                ? null : project.FindDevice(connection.DeviceId);
            var invalidSettings = connection.Protocol switch
            {
                TagProtocol.ModbusTcp => string.IsNullOrWhiteSpace(device?.Host ?? connection.Host)
                    || connection.Port is < 1 or > 65535,
                TagProtocol.OpcUa => !Uri.TryCreate(connection.EndpointUrl, UriKind.Absolute, out var endpoint)
                    || !endpoint.Scheme.Equals("opc.tcp", StringComparison.OrdinalIgnoreCase),
                _ => false
            } || connection.ConnectTimeoutMs <= 0 || connection.RequestTimeoutMs <= 0
                || connection.DefaultPollIntervalMs is < 100 or > 60000
                || connection.RetryCount < 0 || connection.ReconnectDelayMs < 0
                || (connection.Protocol == TagProtocol.ModbusTcp && connection.UnitId is < 1 or > 247);
            // A DeviceId that does not resolve is folded into the same MODEL030 diagnostic, so one
            // connection yields at most one diagnostic here.
            if (invalidSettings || !string.IsNullOrWhiteSpace(connection.DeviceId) && device is null)
                diagnostics.Add(new("MODEL030", DiagnosticSeverity.Error,
                    "Connection '" + connection.Id + "' settings are invalid.", connection.Id));
        }
        foreach (var device in project.Devices)
        {
            // The connection reference is checked only once the host is usable. Because of the
            // else, a device reports at most one of MODEL031 and MODEL032.
            var connection = string.IsNullOrWhiteSpace(device.ConnectionId)
                ? null : project.FindConnection(device.ConnectionId);
            if (string.IsNullOrWhiteSpace(device.Host)
                || device.Host.Any(char.IsWhiteSpace))
                diagnostics.Add(new("MODEL031", DiagnosticSeverity.Error,
                    "Device '" + device.Id + "' has an invalid IP address or host name.", device.Id));
            else if (!string.IsNullOrWhiteSpace(device.ConnectionId) && connection is null)
                diagnostics.Add(new("MODEL032", DiagnosticSeverity.Error,
                    $"Device '{device.Id}' references missing connection '{device.ConnectionId}'.",
                    device.Id));
        }

        // SSH fields are required only in ManagedSsh mode. Every target needs an id, a name, a
        // host without whitespace, two distinct ports in 1..65535 and defined enum values; HmiPort
        // 8080 together with ManagementPort 8080 fails.
        foreach (var target in project.RuntimeTargets)
        {
            var invalidSshSettings = target.Mode == RuntimeTargetMode.ManagedSsh
                && (target.SshPort is < 1 or > 65535
                    || string.IsNullOrWhiteSpace(target.SshUser)
                    || string.IsNullOrWhiteSpace(target.CredentialReference)
                    || string.IsNullOrWhiteSpace(target.InstallDirectory)
                    || string.IsNullOrWhiteSpace(target.ServiceName));
            if (string.IsNullOrWhiteSpace(target.Id)
                || string.IsNullOrWhiteSpace(target.Name)
                || string.IsNullOrWhiteSpace(target.Host)
                || target.Host.Any(char.IsWhiteSpace)
                || target.HmiPort is < 1 or > 65535
                || target.ManagementPort is < 1 or > 65535
                || target.HmiPort == target.ManagementPort
                || !Enum.IsDefined(target.Mode)
                || !Enum.IsDefined(target.OperatingSystem)
                || !Enum.IsDefined(target.Architecture)
                || !Enum.IsDefined(target.SshAuthenticationMode)
                || invalidSshSettings)
                diagnostics.Add(new(
                    "MODEL066",
                    DiagnosticSeverity.Error,
                    $"Runtime target '{target.Id}' settings are invalid.",
                    target.Id));
        }
        // For each screen this runs the screen's own rules and the process connection checks. It
        // then checks event references for the screen and its nodes, component command use,
        // instances, buttons and image assets.
        foreach (var screen in project.Screens)
        {
            diagnostics.AddRange(Validate(screen));
            // Only failing checks from ProcessConnectionResolver are kept. Each becomes an Error
            // with the check's own code and message and the screen id as owner.
            foreach (var check in ProcessConnectionResolver.Validate(
                project, screen).Where(check => !check.Ok))
            {
                diagnostics.Add(new(
                    check.Code,
                    DiagnosticSeverity.Error,
                    check.Message,
                    screen.Id));
            }
            ValidateEventReferences(
                project,
                screen,
                screen.EventHandlers,
                screen.Id,
                diagnostics);
            foreach (var node in screen.Nodes)
            {
                ValidateEventReferences(
                    project,
                    screen,
                    node.EventHandlers,
                    node.Id,
                    diagnostics);
            }
            // On a screen, every InvokeComponentCommand action is reported, because a screen node
            // is not inside a component instance that could publish the command. Targets are
            // deduplicated per node, so three actions raising "Start" give one diagnostic.
            foreach (var node in screen.Nodes)
                foreach (var command in node.EventHandlers
                    .SelectMany(handler => handler.Groups)
                    .SelectMany(group => group.Actions)
                    .Where(action => action.ActionType
                        == HmiActionType.InvokeComponentCommand)
                    .Select(action => action.Target)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray())
                    diagnostics.Add(new(
                        "COMPONENT_COMMAND_DANGLING",
                        DiagnosticSeverity.Error,
                        $"Node '{node.Id}' on screen '{screen.Id}' raises " +
                        $"component command '{command}', but it is not " +
                        "inside a component instance: a command is invoked " +
                        "through the component that publishes it.",
                        node.Id));
            // Instances placed on a screen report a missing definition as MODEL011; instances
            // nested in components use MODEL103 instead.
            foreach (var instance in screen.Nodes.OfType<ComponentInstanceNode>())
            {
                ValidateInstance(project, instance, "MODEL011", diagnostics);
            }
            // Button-level actions are checked in addition to event handlers. NavigateScreen needs
            // an existing screen of any kind, and OpenFaceplate needs an existing faceplate.
            foreach (var button in screen.Nodes.OfType<ButtonNode>())
            {
                if (button.ActionType == ButtonActionType.NavigateScreen
                    && project.FindScreen(button.ActionTarget) is null)
                    diagnostics.Add(new(
                        "MODEL042",
                        DiagnosticSeverity.Error,
                        $"Button '{button.Id}' references missing screen '{button.ActionTarget}'.",
                        button.Id));
                if (button.ActionType == ButtonActionType.OpenFaceplate
                    && project.FindFaceplate(button.ActionTarget) is null)
                    diagnostics.Add(new(
                        "MODEL043",
                        DiagnosticSeverity.Error,
                        $"Button '{button.Id}' references missing faceplate '{button.ActionTarget}'.",
                        button.Id));
            }
            // AssetReferences yields one pair per distinct nonblank asset id on each node, so a
            // node that uses the same image twice is reported once.
            foreach (var (node, assetId) in screen.Nodes
                .SelectMany(AssetReferences))
            {
                if (project.Assets.All(asset => asset.Id != assetId))
                    diagnostics.Add(new("MODEL044", DiagnosticSeverity.Error,
                        $"Object '{node.Id}' references missing image asset '{assetId}'.",
                        node.Id));
            }
        }

        // Each component is checked for its view box, unique parameters, nodes, local variables
        // and ports, and port placement. Its faceplate link, parameter targets, nested instances,
        // commands, assets and self-containment are checked as well.
        foreach (var component in project.Components)
        {
            if (component.ViewBoxWidth <= 0 || component.ViewBoxHeight <= 0)
                diagnostics.Add(new(
                    "MODEL013",
                    DiagnosticSeverity.Error,
                    "Component '" + component.Id + "' viewBox dimensions must be positive.",
                    component.Id));
            AddDuplicateDiagnostics(
                component.Parameters.Select(item => item.Name),
                "parameter in component '" + component.Id + "'",
                "MODEL014",
                diagnostics);
            AddDuplicateDiagnostics(
                component.Nodes.Select(item => item.Id),
                "node in component '" + component.Id + "'",
                "MODEL015",
                diagnostics);
            AddDuplicateDiagnostics(
                component.LocalVariables.Select(item => item.Name),
                "local variable in component '" + component.Id + "'",
                "MODEL069",
                diagnostics);
            AddDuplicateDiagnostics(
                component.Ports.Select(item => item.Id),
                "port in component '" + component.Id + "'",
                "MODEL083",
                diagnostics);
            // A port must lie inside the view box, edges included. With a 100x50 view box, X 100
            // and Y 0 pass, while X 101 or Y -1 fail.
            foreach (var port in component.Ports.Where(port =>
                string.IsNullOrWhiteSpace(port.Id)
                || !double.IsFinite(port.X) || port.X < 0
                || port.X > component.ViewBoxWidth
                || !double.IsFinite(port.Y) || port.Y < 0
                || port.Y > component.ViewBoxHeight
                || !double.IsFinite(port.Angle)))
                diagnostics.Add(new(
                    "MODEL084",
                    DiagnosticSeverity.Error,
                    $"Component '{component.Id}' contains invalid " +
                    $"connection port '{port.Id}'.",
                    component.Id));
            if (!string.IsNullOrWhiteSpace(component.FaceplateId)
                && project.FindFaceplate(component.FaceplateId) is null)
                diagnostics.Add(new(
                    "MODEL070",
                    DiagnosticSeverity.Error,
                    $"Component '{component.Id}' references missing faceplate '{component.FaceplateId}'.",
                    component.Id));
            // Each parameter target is a "nodeId.Property" path split at the last dot, so node ids
            // may themselves contain dots. For example, "pump.body.FillColor" gives node
            // "pump.body" and property "FillColor". A target without a dot, or one starting with a
            // dot, yields empty parts and is always invalid.
            foreach (var parameter in component.Parameters)
            {
                foreach (var target in parameter.Targets)
                {
                    var separator = target.LastIndexOf('.');
                    var targetNodeId = separator > 0 ? target[..separator] : string.Empty;
                    var propertyName = separator > 0 ? target[(separator + 1)..] : string.Empty;
                    var targetNode = component.Nodes.FirstOrDefault(node => node.Id == targetNodeId);
                    var parameterTargetIsValid = targetNode is not null
                        && IsSupportedParameterTarget(targetNode, propertyName);
                    if (!parameterTargetIsValid)
                        diagnostics.Add(new(
                            "MODEL016",
                            DiagnosticSeverity.Error,
                            $"Component parameter '{parameter.Name}' has invalid target '{target}'.",
                            component.Id));
                }
            }
            foreach (var instance in component.Nodes.OfType<ComponentInstanceNode>())
            {
                ValidateInstance(project, instance, "MODEL103", diagnostics);
            }
            // The command checks need the whole project, because they follow nested instances and
            // find every placement of this component.
            ValidateComponentCommands(project, component, diagnostics);
            foreach (var (node, assetId) in component.Nodes.SelectMany(AssetReferences))
            {
                if (project.Assets.All(asset => asset.Id != assetId))
                    diagnostics.Add(new("MODEL044", DiagnosticSeverity.Error,
                        $"Object '{node.Id}' references missing image asset '{assetId}'.",
                        node.Id));
            }
            // FindCycle returns the chain of component ids in a loop. Only chains with more than
            // one entry are reported, joined with arrows in the message.
            if (ComponentGraph.FindCycle(
                    project, component.Id) is { Count: > 1 } loop)
                diagnostics.Add(new(
                    "MODEL104",
                    DiagnosticSeverity.Error,
                    $"Component '{component.Id}' contains itself: " +
                    string.Join(" → ", loop) + ". A reusable component " +
                    "cannot be built out of itself, directly or through " +
                    "another component.",
                    component.Id));
        }

        // Faceplates repeat the component checks without ports or commands, then check their
        // context references and recursion.
        foreach (var faceplate in project.Faceplates)
        {
            if (faceplate.ViewBoxWidth <= 0 || faceplate.ViewBoxHeight <= 0)
                diagnostics.Add(new(
                    "MODEL033",
                    DiagnosticSeverity.Error,
                    "Faceplate '" + faceplate.Id + "' viewBox dimensions must be positive.",
                    faceplate.Id));
            AddDuplicateDiagnostics(
                faceplate.Parameters.Select(item => item.Name),
                "parameter in faceplate '" + faceplate.Id + "'",
                "MODEL034",
                diagnostics);
            AddDuplicateDiagnostics(
                faceplate.Nodes.Select(item => item.Id),
                "node in faceplate '" + faceplate.Id + "'",
                "MODEL035",
                diagnostics);
            AddDuplicateDiagnostics(
                faceplate.LocalVariables.Select(item => item.Name),
                "local variable in faceplate '" + faceplate.Id + "'",
                "MODEL071",
                diagnostics);
            // Uses the same last-dot "nodeId.Property" split as component parameters, reported as
            // MODEL072 against the faceplate.
            foreach (var parameter in faceplate.Parameters)
            {
                foreach (var target in parameter.Targets)
                {
                    var separator = target.LastIndexOf('.');
                    var targetNodeId = separator > 0 ? target[..separator] : string.Empty;
                    var propertyName = separator > 0 ? target[(separator + 1)..] : string.Empty;
                    var targetNode = faceplate.Nodes.FirstOrDefault(node => node.Id == targetNodeId);
                    if (targetNode is null || !IsSupportedParameterTarget(targetNode, propertyName))
                        diagnostics.Add(new(
                            "MODEL072",
                            DiagnosticSeverity.Error,
                            $"Faceplate parameter '{parameter.Name}' has invalid target '{target}'.",
                            faceplate.Id));
                }
            }
            foreach (var (node, assetId) in faceplate.Nodes.SelectMany(AssetReferences))
            {
                if (project.Assets.All(asset => asset.Id != assetId))
                    diagnostics.Add(new("MODEL044", DiagnosticSeverity.Error,
                        $"Object '{node.Id}' references missing image asset '{assetId}'.",
                        node.Id));
            }
            ValidateFaceplateContext(project, faceplate, diagnostics);
            ValidateFaceplateRecursion(project, faceplate, diagnostics);
        }

        // Each tag is checked for its device and channel references, scaling, polling interval,
        // address and alarm limits.
        foreach (var tag in project.Tags)
        {
            // A null DeviceId leaves the tag without a device; any other value must resolve to a
            // device.
            if (tag.DeviceId is not null && project.FindDevice(tag.DeviceId) is null)
                diagnostics.Add(new(
                    "MODEL036",
                    DiagnosticSeverity.Error,
                    $"Tag '{tag.Id}' references missing device '{tag.DeviceId}'.",
                    tag.Id));
            // The channel must exist and use the tag's protocol. When the channel belongs to a
            // device, it must be the tag's device; a channel with no device may serve any tag.
            if (!string.IsNullOrWhiteSpace(tag.ConnectionId))
            {
                var connection = project.FindConnection(tag.ConnectionId);
                if (connection is null || connection.Protocol != tag.Protocol
                    || !string.IsNullOrWhiteSpace(connection.DeviceId)
                    && !string.Equals(connection.DeviceId, tag.DeviceId, StringComparison.Ordinal))
                    diagnostics.Add(new("MODEL038", DiagnosticSeverity.Error,
                        "Tag '" + tag.Id + "' references a missing channel or a channel owned by another device.",
                        tag.Id));
            }
            // Scale 0 is rejected along with a NaN or infinite scale or offset.
            if (!double.IsFinite(tag.Scale) || tag.Scale == 0 || !double.IsFinite(tag.Offset))
                diagnostics.Add(new("MODEL037", DiagnosticSeverity.Error,
                    "Tag '" + tag.Id + "' scaling settings are invalid.", tag.Id));
            if (tag.PollIntervalMs is < 100 or > 60000)
                diagnostics.Add(new("MODEL019", DiagnosticSeverity.Error,
                    "Tag '" + tag.Id + "' polling interval must be between 100 and 60000 ms.", tag.Id));
            // Only a Simulator tag with no device may omit its address. Any device-bound tag, or a
            // tag of any other protocol, needs one.
            if (tag.DeviceId is not null || tag.Protocol != TagProtocol.Simulator)
            {
                if (string.IsNullOrWhiteSpace(tag.Address))
                    diagnostics.Add(new(
                        "MODEL020",
                        DiagnosticSeverity.Error,
                        $"Tag '{tag.Id}' protocol '{tag.Protocol}' requires an address.",
                        tag.Id));
            }
            // Alarm limits need Double or Integer tags. The low limit must be strictly below the
            // high one, so equal limits fail.
            if ((tag.LowAlarm is not null || tag.HighAlarm is not null)
                && tag.DataType is not TagDataType.Double and not TagDataType.Integer)
                diagnostics.Add(new(
                    "MODEL017",
                    DiagnosticSeverity.Error,
                    "Tag '" + tag.Id + "' has alarm limits but is not numeric.",
                    tag.Id));
            if (tag.LowAlarm is not null && tag.HighAlarm is not null
                && tag.LowAlarm.Value >= tag.HighAlarm.Value)
                diagnostics.Add(new(
                    "MODEL018",
                    DiagnosticSeverity.Error,
                    "Tag '" + tag.Id + "' low alarm must be less than its high alarm.",
                    tag.Id));
        }

        // Binding sources are resolved for nodes on screens, components and faceplates together in
        // a single pass, with each lookup made against the whole project.
        foreach (var node in project.Screens
            .SelectMany(screen => screen.Nodes)
            .Concat(project.Components.SelectMany(component =>
                component.Nodes))
            .Concat(project.Faceplates.SelectMany(faceplate =>
                faceplate.Nodes)))
        {
            if (node is NavigationMenuNode menuNode
                && project.FindNavigationMenu(menuNode.MenuId) is null)
                diagnostics.Add(new(
                    "MODEL097",
                    DiagnosticSeverity.Error,
                    $"Navigation menu component '{menuNode.Id}' references " +
                    $"missing menu '{menuNode.MenuId}'.",
                    menuNode.Id));
            foreach (var binding in node.PropertyBindings)
            {
                // A source id can name a project tag, a project or screen HMI variable (the first
                // match over all screens), a system variable, or a component local. These lookups
                // run before the brace check below.
                var sourceTag = project.FindTag(binding.SourceTagId);
                var sourceVariable = project.HmiVariables.FirstOrDefault(item =>
                        item.Id == binding.SourceTagId)
                    ?? project.Screens.SelectMany(screen => screen.HmiVariables)
                        .FirstOrDefault(item => item.Id == binding.SourceTagId);
                var systemVariable = SystemVariableCatalog.Find(binding.SourceTagId);
                // Ids wrapped in braces are left unresolved here and skip both the existence check
                // and the type check.
                if (binding.SourceTagId.StartsWith('{')
                    && binding.SourceTagId.EndsWith('}'))
                    continue;
                ComponentVariableDefinition? localVariable = null;
                // The "@local." prefix matches in any letter case, but the rest must match a local
                // variable name exactly. The owning component or faceplate is found by object
                // identity, so a node on a screen never resolves a local and gets MODEL054.
                // Example: "@local.Speed" on a node inside component C looks for the local "Speed"
                // in C.
                if (binding.SourceTagId.StartsWith(
                    "@local.",
                    StringComparison.OrdinalIgnoreCase))
                {
                    var localName = binding.SourceTagId["@local.".Length..];
                    localVariable = project.Components
                        .Cast<ComponentDefinition>()
                        .Concat(project.Faceplates)
                        .FirstOrDefault(definition => definition.Nodes.Any(
                            candidate => ReferenceEquals(candidate, node)))
                        ?.LocalVariables.FirstOrDefault(candidate =>
                            string.Equals(
                                candidate.Name,
                                localName,
                                StringComparison.Ordinal));
                }
                // A binding that resolves to nothing is reported once and skips the type check,
                // since there is no source type to compare.
                if (sourceTag is null && sourceVariable is null
                    && systemVariable is null && localVariable is null)
                {
                    diagnostics.Add(new(
                        "MODEL054",
                        DiagnosticSeverity.Error,
                        $"Binding for '{node.Id}.{binding.TargetProperty}' " +
                        "references missing tag, local variable, or system " +
                        $"variable '{binding.SourceTagId}'.",
                        node.Id));
                    continue;
                }
                // The check above guarantees at least one source is set, so localVariable! is
                // reached only when it is. The source type comes from the tag first, then the
                // system variable, then the HMI variable, then the local.
                var sourceType = sourceTag?.DataType
                    ?? systemVariable?.DataType
                    ?? (sourceVariable is not null
                        ? ToTagDataType(sourceVariable.DataType)
                        : ToTagDataType(localVariable!.DataType));
                // Direct bindings to color properties need a String source; range, bit-mask and
                // gradient mappings need Integer or Double. Every other combination is accepted.
                var compatible = binding.Mode switch
                {
                    PropertyBindingMode.Direct
                        when PropertyBindingSemantics.IsColorTarget(
                            binding.TargetProperty) =>
                        sourceType == TagDataType.String,
                    PropertyBindingMode.RangeMap
                        or PropertyBindingMode.BitMaskMap
                        or PropertyBindingMode.Gradient =>
                        sourceType is TagDataType.Integer or TagDataType.Double,
                    _ => true
                };
                if (!compatible)
                    diagnostics.Add(new(
                        "MODEL055",
                        DiagnosticSeverity.Error,
                        $"Source '{binding.SourceTagId}' type '{sourceType}' " +
                        $"is incompatible with {binding.Mode} binding for " +
                        $"'{node.Id}.{binding.TargetProperty}'.",
                        node.Id));
            }
        }
        // A null FolderId means the object sits at the root and is skipped. Otherwise the folder
        // must exist in the matching area, so a screen filed under a tag folder fails.
        foreach (var (folderId, area, ownerId) in
            EnumerateFolderReferences(project))
        {
            if (folderId is null)
                continue;
            var referencedFolder = project.FindFolder(folderId);
            if (referencedFolder is null || referencedFolder.Area != area)
                diagnostics.Add(new(
                    "MODEL038",
                    DiagnosticSeverity.Error,
                    $"Object '{ownerId}' references an invalid {area} " +
                    $"folder '{folderId}'.",
                    ownerId));
        }
        // Tags whose folder is missing or in another area are skipped here, because the previous
        // loop reports them. A tag's channel is its own ConnectionId, or failing that its device's
        // connection. A folder scoped to device D1 rejects a tag on D2, and one scoped to channel
        // C1 rejects a tag whose channel is C2 or none.
        foreach (var tag in project.Tags.Where(candidate =>
            candidate.FolderId is not null))
        {
            var tagFolder = project.FindFolder(tag.FolderId!);
            if (tagFolder is null || tagFolder.Area != ProjectFolderArea.Tags)
                continue;
            var channelId = !string.IsNullOrWhiteSpace(tag.ConnectionId)
                ? tag.ConnectionId
                : !string.IsNullOrWhiteSpace(tag.DeviceId)
                    ? project.FindDevice(tag.DeviceId)?.ConnectionId
                    : null;
            if ((tagFolder.DeviceId is { Length: > 0 } scopedDeviceId
                    && !string.Equals(
                        tag.DeviceId,
                        scopedDeviceId,
                        StringComparison.Ordinal))
                || (tagFolder.ConnectionId is { Length: > 0 } scopedConnectionId
                    && !string.Equals(
                        channelId,
                        scopedConnectionId,
                        StringComparison.Ordinal)))
                diagnostics.Add(new(
                    "MODEL077",
                    DiagnosticSeverity.Error,
                    $"Tag '{tag.Id}' does not belong to its scoped folder " +
                    $"'{tagFolder.Id}'.",
                    tag.Id));
        }

        return diagnostics;
    }

    /// <summary>
    /// Yields the folder id, expected area and owner id for tags, screens, components, faceplates
    /// and assets, so the folder check runs over one sequence.
    /// </summary>
    private static IEnumerable<(string? FolderId, ProjectFolderArea Area, string OwnerId)>
        EnumerateFolderReferences(MetaProject project)
    {
        foreach (var tag in project.Tags)
            yield return (tag.FolderId, ProjectFolderArea.Tags, tag.Id);
        foreach (var screen in project.Screens)
            yield return (screen.FolderId, ProjectFolderArea.Screens, screen.Id);
        foreach (var component in project.Components)
            yield return (component.FolderId, ProjectFolderArea.Components, component.Id);
        foreach (var faceplate in project.Faceplates)
            yield return (faceplate.FolderId, ProjectFolderArea.Faceplates, faceplate.Id);
        foreach (var asset in project.Assets)
            yield return (asset.FolderId, ProjectFolderArea.Assets, asset.Id);
    }

    /// <summary>
    /// Collects the image asset ids a node uses. State image strings hold ';'-separated
    /// "key=assetId" entries. Example: "0 = open; 1=closed; bad" splits into three entries.
    /// Splitting each on its first '=' with trimming gives ["0","open"], ["1","closed"] and
    /// ["bad"], and only the two-part entries contribute "open" and "closed".
    /// </summary>
    private static IEnumerable<(SceneNode Node, string AssetId)> AssetReferences(
        SceneNode node)
    {
        IEnumerable<string> assetIds = node switch
        {
            ImageNode image => [image.AssetId],
            ButtonNode button => button.StateImages
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length == 2)
                .Select(parts => parts[1])
                .Concat([
                    button.NormalImageAssetId,
                    button.PressedImageAssetId,
                    button.DisabledImageAssetId,
                    button.NoDataImageAssetId
                ]),
            DiscreteIndicatorNode indicator =>
            [
                indicator.OnImageAssetId,
                indicator.OffImageAssetId,
                indicator.NoDataImageAssetId
            ],
            MultiStateIndicatorNode multiState => multiState.StateImages
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length == 2)
                .Select(parts => parts[1])
                .Append(multiState.NoDataImageAssetId),
            _ => Array.Empty<string>()
        };
        // Blank ids mean no image and are dropped. Duplicates are removed ordinally, so each node
        // and asset pair is yielded once.
        foreach (var assetId in assetIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal))
            yield return (node, assetId);
    }

    /// <summary>
    /// Maps HMI variable types to tag types for the conversion and compatibility checks. Any other
    /// value, including String, maps to TagDataType.String.
    /// </summary>
    private static TagDataType ToTagDataType(HmiVariableType dataType) => dataType switch
    {
        HmiVariableType.Boolean => TagDataType.Boolean,
        HmiVariableType.Integer => TagDataType.Integer,
        HmiVariableType.Double => TagDataType.Double,
        _ => TagDataType.String
    };

    /// <summary>
    /// Checks the screen editor workspace: optional bounds and their insets, the guide count, each
    /// guide's fields, and unique guide ids.
    /// </summary>
    public static IReadOnlyList<ModelDiagnostic> ValidateEditorWorkspace(
        ScreenEditorWorkspace workspace)
    {
        var diagnostics = new List<ModelDiagnostic>();
        // The sums X+Width and Y+Height are included so that values finite on their own but
        // overflowing to infinity together are caught. The insets must leave a positive inner
        // area: Width 100 with Left 30 and Right 70 fails because 30+70 is not below 100, while
        // Right 69 passes.
        if (workspace.Bounds is { } bounds
            && (!new[]
            {
                bounds.X, bounds.Y, bounds.Width, bounds.Height,
                bounds.Left, bounds.Top, bounds.Right, bounds.Bottom,
                bounds.X + bounds.Width, bounds.Y + bounds.Height
            }.All(double.IsFinite) || bounds.Width <= 0 || bounds.Height <= 0
            || bounds.Left < 0 || bounds.Top < 0 || bounds.Right < 0
            || bounds.Bottom < 0 || bounds.Left + bounds.Right >= bounds.Width
            || bounds.Top + bounds.Bottom >= bounds.Height))
            diagnostics.Add(new(
                "EDITOR004",
                DiagnosticSeverity.Error,
                "Workspace bounds must be finite and positive with nonnegative " +
                "insets leaving an inner area."));
        // Exceeding the cap is reported once, and the guides are still checked one by one below.
        if (workspace.Guides.Count > 1000)
            diagnostics.Add(new(
                "EDITOR001",
                DiagnosticSeverity.Error,
                "At most 1000 engineering guides are allowed."));
        foreach (var guide in workspace.Guides)
            if (string.IsNullOrWhiteSpace(guide.Id)
                || !Enum.IsDefined(guide.Axis)
                || !double.IsFinite(guide.Coordinate))
                diagnostics.Add(new(
                    "EDITOR002",
                    DiagnosticSeverity.Error,
                    "Guide identity, axis and finite coordinate are required.",
                    guide.Id));
        foreach (var group in workspace.Guides.GroupBy(
            guide => guide.Id,
            StringComparer.Ordinal).Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "EDITOR003",
                DiagnosticSeverity.Error,
                "Guide identity must be unique.",
                group.Key));
        return diagnostics;
    }

    /// <summary>
    /// Checks that each mapped output, and the fallback when set, parses as the target property's
    /// kind. Outputs are gathered per mode: Configured reuses the ValueRules values, and Direct and
    /// other modes have none. Null BooleanMap or Gradient values become empty strings so the
    /// parsers get non-null text. Color targets are tried before boolean and numeric ones, and any
    /// other target kind passes.
    /// </summary>
    private static bool BindingOutputsAreValid(PropertyBindingDefinition binding)
    {
        var outputValues = binding.Mode switch
        {
            PropertyBindingMode.BooleanMap =>
                new[] { binding.TrueValue ?? string.Empty, binding.FalseValue ?? string.Empty },
            PropertyBindingMode.RangeMap => binding.RangeRules.Select(rule => rule.Value),
            PropertyBindingMode.ValueMap => binding.ValueRules.Select(rule => rule.Value),
            PropertyBindingMode.Configured => binding.ValueRules.Select(rule => rule.Value),
            PropertyBindingMode.BitMaskMap => binding.BitMaskRules.Select(rule => rule.Value),
            PropertyBindingMode.Gradient =>
                new[] { binding.GradientStart ?? string.Empty, binding.GradientEnd ?? string.Empty },
            _ => Array.Empty<string>()
        };

        // A null FallbackValue means no fallback and is accepted. A set fallback must parse like
        // the outputs.
        if (PropertyBindingSemantics.IsColorTarget(binding.TargetProperty))
            return (binding.FallbackValue is null || PropertyBindingSemantics.IsCssColor(binding.FallbackValue))
                && outputValues.All(PropertyBindingSemantics.IsCssColor);
        if (PropertyBindingSemantics.IsBooleanTarget(binding.TargetProperty))
            return (binding.FallbackValue is null || PropertyBindingSemantics.TryParseBoolean(binding.FallbackValue, out _))
                && outputValues.All(output => PropertyBindingSemantics.TryParseBoolean(output, out _));
        if (PropertyBindingSemantics.IsNumericTarget(binding.TargetProperty))
            return (binding.FallbackValue is null || PropertyBindingSemantics.TryParseFiniteNumber(binding.FallbackValue, out _))
                && outputValues.All(output => PropertyBindingSemantics.TryParseFiniteNumber(output, out _));
        return true;
    }

    /// <summary>
    /// Checks the shape of handlers for one owner without consulting the project. It checks one
    /// handler per event type, events valid for the owner kind, group ids, action fields and typed
    /// arguments. Callers run ValidateEventReferences separately to resolve references.
    /// </summary>
    private static void ValidateEventHandlers(
        IEnumerable<HmiEventHandlerDefinition> handlers,
        string ownerId,
        ICollection<ModelDiagnostic> diagnostics,
        bool ownerIsScreen)
    {
        // Grouping by event type means that, for example, two Click handlers on one node give a
        // single MODEL057.
        foreach (var duplicate in handlers.GroupBy(handler => handler.EventType)
            .Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "MODEL057",
                DiagnosticSeverity.Error,
                $"Object '{ownerId}' has more than one '{duplicate.Key}' event handler.",
                ownerId));

        foreach (var handler in handlers)
        {
            // The comparison is true when the owner kind and event kind disagree. A screen with a
            // Click handler gives true != false, and a node with ScreenOpened gives false != true;
            // both are reported.
            if (ownerIsScreen != (handler.EventType is
                HmiEventType.ScreenOpened or HmiEventType.ScreenClosed))
                diagnostics.Add(new(
                    "MODEL060",
                    DiagnosticSeverity.Error,
                    $"Event '{handler.EventType}' is not valid for '{ownerId}'.",
                    ownerId));
            foreach (var group in handler.Groups)
            {
                if (string.IsNullOrWhiteSpace(group.Id))
                    diagnostics.Add(new(
                        "MODEL058",
                        DiagnosticSeverity.Error,
                        $"Event '{ownerId}.{handler.EventType}' contains a group without an id.",
                        ownerId));
                foreach (var action in group.Actions)
                {
                    // These action types must name a target. CopyValue, RequireValue and
                    // WaitForValue must also name a source. ClosePopup and the remaining types may
                    // leave the target blank.
                    var hasTarget = action.ActionType is
                        HmiActionType.SetValue or HmiActionType.ToggleBoolean or
                        HmiActionType.CopyValue or HmiActionType.WriteTag or HmiActionType.Pulse or
                        HmiActionType.NavigateScreen or HmiActionType.OpenFaceplate or
                        HmiActionType.SetFocus or HmiActionType.OpenPopup or
                        HmiActionType.TogglePopup or HmiActionType.ToggleNavigationMenu;
                    var hasSource = action.ActionType is HmiActionType.CopyValue or HmiActionType.RequireValue or HmiActionType.WaitForValue;
                    var missingSource = hasSource && string.IsNullOrWhiteSpace(action.Source);
                    // DurationMs must be nonnegative for every action. For WaitForValue it must
                    // lie in 1..60000 ms, so a wait of 0 fails.
                    if (string.IsNullOrWhiteSpace(action.Id) || action.DurationMs < 0
                        || (hasTarget && string.IsNullOrWhiteSpace(action.Target))
                        || missingSource
                        || (action.ActionType == HmiActionType.WaitForValue
                            && action.DurationMs is < 1 or > 60000))
                        diagnostics.Add(new(
                            "MODEL059",
                            DiagnosticSeverity.Error,
                            $"Event action '{ownerId}.{handler.EventType}.{action.Id}' is invalid.",
                            ownerId));
                    // Argument names must be unique under case-sensitive comparison. Each argument
                    // must also have a name, a defined type and a value valid for that type.
                    foreach (var duplicate in action.Arguments.GroupBy(
                        argument => argument.Name,
                        StringComparer.Ordinal)
                        .Where(grouping => grouping.Count() > 1))
                        diagnostics.Add(new(
                            "MODEL098",
                            DiagnosticSeverity.Error,
                            $"Event action '{ownerId}.{action.Id}' has duplicate " +
                            $"argument '{duplicate.Key}'.",
                            ownerId));
                    foreach (var argument in action.Arguments.Where(argument =>
                        string.IsNullOrWhiteSpace(argument.Name)
                        || !Enum.IsDefined(argument.Type)
                        || !ActionArgumentValueIsValid(argument)))
                        diagnostics.Add(new(
                            "MODEL099",
                            DiagnosticSeverity.Error,
                            $"Event action '{ownerId}.{action.Id}' has invalid " +
                            $"typed argument '{argument.Name}'.",
                            ownerId));
                }
            }
        }
    }

    /// <summary>
    /// Resolves action targets and sources against the project, and SetFocus targets against the
    /// screen's nodes. It also checks that SetValue and WriteTag values convert to the target type,
    /// that popup arguments match the popup's input parameters, and that a condition's left operand
    /// is a known source.
    /// </summary>
    private static void ValidateEventReferences(
        MetaProject project,
        ScreenDefinition screen,
        IEnumerable<HmiEventHandlerDefinition> handlers,
        string ownerId,
        ICollection<ModelDiagnostic> diagnostics)
    {
        // HMI variable and tag ids are collected once per call for membership tests. Variables
        // from every screen count, not just this screen.
        var variableIds = project.HmiVariables.Concat(
            project.Screens.SelectMany(item => item.HmiVariables))
            .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var tagIds = project.Tags.Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        bool IsValueSource(string identifier) => variableIds.Contains(identifier)
            || tagIds.Contains(identifier)
            || SystemVariableCatalog.Find(identifier) is not null;
        // HMI variables are always writable targets; tags and system variables are writable only
        // when marked Writable.
        bool IsWritableTarget(string identifier) =>
            variableIds.Contains(identifier)
            || (project.FindTag(identifier) is { Writable: true })
            || SystemVariableCatalog.Find(identifier) is { Writable: true };
        // Resolves a target's type from a tag first, then an HMI variable, then a system variable.
        // It returns null when none matches, which skips the value conversion check.
        TagDataType? TargetDataType(string identifier)
        {
            var tag = project.FindTag(identifier);
            if (tag is not null)
                return tag.DataType;
            var variable = project.HmiVariables.Concat(
                project.Screens.SelectMany(item => item.HmiVariables)).FirstOrDefault(
                item => item.Id == identifier);
            return variable is null
                ? SystemVariableCatalog.Find(identifier)?.DataType
                : ToTagDataType(variable.DataType);
        }
        foreach (var action in handlers.SelectMany(handler => handler.Groups)
            .SelectMany(group => group.Actions))
        {
            // WriteTag accepts only writable tags or system variables, not HMI variables.
            // ClosePopup with no target is valid. Action types not listed, including undefined
            // values, pass.
            var valid = action.ActionType switch
            {
                HmiActionType.SetValue or HmiActionType.ToggleBoolean or
                    HmiActionType.Pulse => IsWritableTarget(action.Target),
                HmiActionType.CopyValue =>
                    IsWritableTarget(action.Target) && IsValueSource(action.Source),
                HmiActionType.RequireValue or HmiActionType.WaitForValue =>
                    IsValueSource(action.Source),
                HmiActionType.WriteTag =>
                    project.FindTag(action.Target) is { Writable: true }
                    || SystemVariableCatalog.Find(action.Target) is
                        { Writable: true },
                HmiActionType.NavigateScreen => project.FindScreen(action.Target)?.Kind == ScreenKind.Standard,
                HmiActionType.OpenFaceplate => project.FindFaceplate(action.Target) is not null,
                HmiActionType.OpenPopup or HmiActionType.TogglePopup =>
                    project.FindScreen(action.Target)?.Kind is ScreenKind.Popup or ScreenKind.Common,
                HmiActionType.ClosePopup =>
                    string.IsNullOrWhiteSpace(action.Target)
                    || project.FindScreen(action.Target)?.Kind is
                        ScreenKind.Popup or ScreenKind.Common,
                HmiActionType.ToggleNavigationMenu =>
                    project.FindNavigationMenu(action.Target) is not null,
                HmiActionType.SetFocus => screen is null
                    || screen.FindNode(action.Target) is not null,
                _ => true
            };
            if (!valid)
                diagnostics.Add(new(
                    "MODEL063",
                    DiagnosticSeverity.Error,
                    $"Event action '{ownerId}.{action.Id}' references a missing or incompatible target.",
                    ownerId));
            // Conversion is checked only for targets that resolved, and the literal "$event" in
            // any case is accepted without checking. Example: SetValue "abc" on an Integer tag
            // fails with MODEL079.
            if (valid
                && action.ActionType is
                    HmiActionType.SetValue or HmiActionType.WriteTag
                && !action.Value.Equals(
                    "$event",
                    StringComparison.OrdinalIgnoreCase)
                && TargetDataType(action.Target) is { } targetType
                && !ValueConversionSemantics.TryConvert(
                    action.Value,
                    targetType,
                    out _,
                    out _))
                diagnostics.Add(new(
                    "MODEL079",
                    DiagnosticSeverity.Error,
                    $"Event action '{ownerId}.{action.Id}' value is incompatible with target type '{targetType}'.",
                    ownerId));
            // Popup arguments are matched against the target's Input and InputOutput parameters,
            // by id or by name. Each argument must match a parameter with a compatible type, and
            // each required parameter without a default must be supplied. Example: a Double
            // parameter accepts an Integer argument, but a Boolean parameter rejects a String one.
            if (valid && action.ActionType is HmiActionType.OpenPopup or HmiActionType.TogglePopup)
            {
                var popupTarget = project.FindScreen(action.Target);
                if (popupTarget is not null)
                {
                    var scalarParameters = popupTarget.Parameters.Where(parameter =>
                        parameter.Direction is ScreenParameterDirection.Input
                        or ScreenParameterDirection.InputOutput).ToArray();
                    foreach (var argument in action.Arguments)
                    {
                        var parameter = scalarParameters.FirstOrDefault(candidate =>
                            candidate.Id.Equals(argument.Name, StringComparison.Ordinal)
                            || candidate.Name.Equals(argument.Name, StringComparison.Ordinal));
                        if (parameter is null || !ActionArgumentMatches(parameter.DataType, argument))
                            diagnostics.Add(new(
                                "MODEL100",
                                DiagnosticSeverity.Error,
                                $"Popup action '{ownerId}.{action.Id}' has unknown or " +
                                $"incompatible argument '{argument.Name}'.",
                                ownerId));
                    }
                    foreach (var parameter in scalarParameters.Where(parameter =>
                        parameter.IsRequired && string.IsNullOrEmpty(parameter.DefaultValue)
                        && action.Arguments.All(argument =>
                            !argument.Name.Equals(parameter.Id, StringComparison.Ordinal)
                            && !argument.Name.Equals(parameter.Name, StringComparison.Ordinal))))
                        diagnostics.Add(new(
                            "MODEL101",
                            DiagnosticSeverity.Error,
                            $"Popup action '{ownerId}.{action.Id}' does not provide " +
                            $"required argument '{parameter.Name}'.",
                            ownerId));
                }
            }
            // Only the left operand of a condition is checked: "Tank.Level >= 50" splits at ">=",
            // and "Tank.Level" must be a value source. A condition without any operator is checked
            // whole after trimming.
            if (string.IsNullOrWhiteSpace(action.Condition))
                continue;
            var condition = action.Condition.Split(new[] { "!=", ">=", "<=", "==", ">", "<" },
                StringSplitOptions.None)[0].Trim();
            if (!IsValueSource(condition))
                diagnostics.Add(new(
                    "MODEL064",
                    DiagnosticSeverity.Error,
                    $"Event action '{ownerId}.{action.Id}' condition references missing source '{condition}'.",
                    ownerId));
        }
    }

    /// <summary>
    /// Groups ids ordinally and reports each id that occurs more than once under the given code,
    /// using the id itself as owner. kind names the collection in the message.
    /// </summary>
    private static void AddDuplicateDiagnostics(
        IEnumerable<string> ids,
        string kind,
        string code,
        ICollection<ModelDiagnostic> diagnostics)
    {
        foreach (var group in ids.GroupBy(id => id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(new(
                code,
                DiagnosticSeverity.Error,
                $"The {kind} id '{group.Key}' is duplicated.",
                group.Key));
        }
    }

    /// <summary>
    /// "$event" in any case is accepted for every defined type. Otherwise Integer uses
    /// invariant-culture long parsing, so "-5" passes while "1,000" and "2.5" fail. String accepts
    /// anything, and an undefined type is rejected.
    /// </summary>
    private static bool ActionArgumentValueIsValid(
        HmiActionArgumentDefinition argument)
    {
        if (argument.Value.Equals("$event", StringComparison.OrdinalIgnoreCase))
            return Enum.IsDefined(argument.Type);
        return argument.Type switch
        {
            HmiActionArgumentType.String => true,
            HmiActionArgumentType.Boolean =>
                PropertyBindingSemantics.TryParseBoolean(argument.Value, out _),
            HmiActionArgumentType.Integer =>
                long.TryParse(argument.Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out _),
            HmiActionArgumentType.Double =>
                PropertyBindingSemantics.TryParseFiniteNumber(argument.Value, out _),
            _ => false
        };
    }

    /// <summary>
    /// Decides whether an argument's declared type fits a popup parameter. The types must match
    /// exactly, except that Double parameters also accept Integer arguments. Any other parameter
    /// type rejects every argument.
    /// </summary>
    private static bool ActionArgumentMatches(
        HmiVariableType parameterType,
        HmiActionArgumentDefinition argument) => parameterType switch
        {
            HmiVariableType.Boolean =>
                argument.Type == HmiActionArgumentType.Boolean,
            HmiVariableType.Integer =>
                argument.Type == HmiActionArgumentType.Integer,
            HmiVariableType.Double =>
                argument.Type is HmiActionArgumentType.Double
                    or HmiActionArgumentType.Integer,
            HmiVariableType.String =>
                argument.Type == HmiActionArgumentType.String,
            _ => false
        };

    /// <summary>
    /// Turns each problem from FaceplateContextSemantics.Problems into an error whose message names
    /// the faceplate, object, property and expression. The code follows the issue: no association,
    /// member not found, or command-not-found, which covers both mix-ups between commands and
    /// values.
    /// </summary>
    private static void ValidateFaceplateContext(
        MetaProject project,
        FaceplateDefinition faceplate,
        ICollection<ModelDiagnostic> diagnostics)
    {
        foreach (var problem in FaceplateContextSemantics.Problems(
            project,
            faceplate))
        {
            var reference = problem.Reference;
            var message = problem.Issue switch
            {
                FaceplateContextSemantics.FaceplateContextIssue.NoAssociation =>
                    $"Faceplate '{faceplate.Id}' presents the interface of a component " +
                    $"({reference.Expression} at '{reference.NodeId}' {reference.Property}) but no component names it. " +
                    "Set FaceplateId on the component it belongs to.",
                FaceplateContextSemantics.FaceplateContextIssue.MemberNotFound =>
                    $"Faceplate '{faceplate.Id}' object '{reference.NodeId}' {reference.Property} refers to " +
                    $"'{reference.Expression}', but component '{problem.Component.Id}' publishes no member " +
                    $"'{reference.Member}'. It publishes: {FaceplateContextSemantics.Describe(FaceplateContextSemantics.Members(problem.Component))}.",
                FaceplateContextSemantics.FaceplateContextIssue.CommandUsedAsValue =>
                    $"Faceplate '{faceplate.Id}' object '{reference.NodeId}' {reference.Property} uses " +
                    $"'{reference.Expression}', which is a command of component '{problem.Component.Id}'. A command is " +
                    "raised by an action of type InvokeComponentCommand, not read as a value.",
                _ =>
                    $"Faceplate '{faceplate.Id}' object '{reference.NodeId}' {reference.Property} raises " +
                    $"'{reference.Expression}', which component '{problem.Component.Id}' publishes as a value, not as " +
                    "a command. Use it as a binding, or publish a command with that name."
            };
            diagnostics.Add(new(
                problem.Issue
                    == FaceplateContextSemantics.FaceplateContextIssue.NoAssociation
                    ? "FACEPLATE_CONTEXT_REQUIRED"
                    : problem.Issue
                        == FaceplateContextSemantics.FaceplateContextIssue.MemberNotFound
                    ? "FACEPLATE_CONTEXT_MEMBER_NOT_FOUND"
                    : "FACEPLATE_CONTEXT_COMMAND_NOT_FOUND",
                DiagnosticSeverity.Error,
                message,
                faceplate.Id));
        }
    }

    /// <summary>
    /// A faceplate must not open itself. It fails if it holds an instance of its own id, or an
    /// instance of a component whose FaceplateId is this faceplate. Only the faceplate's direct
    /// nodes are examined, one level deep.
    /// </summary>
    private static void ValidateFaceplateRecursion(
        MetaProject project,
        FaceplateDefinition faceplate,
        ICollection<ModelDiagnostic> diagnostics)
    {
        foreach (var instance in faceplate.Nodes.OfType<ComponentInstanceNode>())
        {
            var cycle = string.Equals(
                instance.DefinitionId,
                faceplate.Id,
                StringComparison.Ordinal)
                    ? "contains itself"
                    : IndustrialComponentLibrary.Find(
                            project,
                            instance.DefinitionId) is { } component
                    && string.Equals(
                            component.FaceplateId,
                            faceplate.Id,
                            StringComparison.Ordinal)
                        ? "contains component '" + component.Id +
                            "', which presents this faceplate"
                        : null;
            if (cycle is not null)
                diagnostics.Add(new(
                    "FACEPLATE_RECURSION_INVALID",
                    DiagnosticSeverity.Error,
                    $"Faceplate '{faceplate.Id}' {cycle} through object '{instance.Id}', so opening it would open itself. " +
                    "A faceplate may show any other component.",
                    faceplate.Id));
        }
    }

    /// <summary>
    /// Passes straight through to FaceplateContextSemantics.AssociatedComponents, giving callers
    /// the components associated with a faceplate id.
    /// </summary>
    public static IReadOnlyList<ComponentDefinition> FaceplateComponents(
        MetaProject project,
        string faceplateId) => FaceplateContextSemantics.AssociatedComponents(
            project,
            faceplateId);

    /// <summary>
    /// Compares an instance's recorded version with the built-in definition's Revision using
    /// ordinal comparison. Definitions that are not built-in, and instances with no recorded
    /// version, are skipped. A mismatch is a Warning rather than an Error.
    /// </summary>
    private static void ValidateBuiltinVersion(
        MetaProject project,
        ComponentInstanceNode instance,
        ComponentDefinition definition,
        ICollection<ModelDiagnostic> diagnostics)
    {
        if (!IndustrialComponentLibrary.IsBuiltin(instance.DefinitionId))
            return;

        if (string.IsNullOrWhiteSpace(instance.DefinitionVersion))
            return;
        if (!string.Equals(
            instance.DefinitionVersion,
            definition.Revision,
            StringComparison.Ordinal))
            diagnostics.Add(new(
                "MODEL102",
                DiagnosticSeverity.Warning,
                $"Component instance '{instance.Id}' was authored against built-in " +
                $"component '{instance.DefinitionId}' revision " +
                $"{instance.DefinitionVersion}, but this build provides revision " +
                $"{definition.Revision}. Open the instance and check its parameters " +
                "and bindings before applying it.",
                instance.Id));
    }

    /// <summary>
    /// Resolves the instance's definition through IndustrialComponentLibrary. A missing definition
    /// gets the caller's code and stops further checks. Otherwise overrides and bindings must name
    /// known parameters, and each required parameter must be covered by an override, a binding or a
    /// nonblank default.
    /// </summary>
    private static void ValidateInstance(
        MetaProject project,
        ComponentInstanceNode instance,
        string missingCode,
        ICollection<ModelDiagnostic> diagnostics)
    {
        var definition = IndustrialComponentLibrary.Find(
            project,
            instance.DefinitionId);
        if (definition is null)
        {
            diagnostics.Add(new(
                missingCode,
                DiagnosticSeverity.Error,
                $"Component instance '{instance.Id}' references missing definition '{instance.DefinitionId}'.",
                instance.Id));
            return;
        }

        ValidateBuiltinVersion(project, instance, definition, diagnostics);

        // Parameter names compare ordinally, so an override for "speed" does not match a parameter
        // named "Speed".
        var parameters = definition.Parameters.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var key in instance.Overrides.Keys.Where(key => !parameters.Contains(key)))
            diagnostics.Add(new(
                "MODEL012",
                DiagnosticSeverity.Error,
                $"Component instance '{instance.Id}' overrides unknown parameter '{key}'.",
                instance.Id));
        foreach (var key in instance.ParameterBindings.Keys.Where(key => !parameters.Contains(key)))
            diagnostics.Add(new(
                "MODEL085",
                DiagnosticSeverity.Error,
                $"Component instance '{instance.Id}' binds unknown parameter '{key}'.",
                instance.Id));
        foreach (var missing in definition.Parameters.Where(parameter =>
            parameter.IsRequired
            && !instance.Overrides.ContainsKey(parameter.Name)
            && !instance.ParameterBindings.ContainsKey(parameter.Name)
            && string.IsNullOrWhiteSpace(parameter.DefaultValue)))
            diagnostics.Add(new(
                "MODEL068",
                DiagnosticSeverity.Error,
                $"Component instance '{instance.Id}' requires parameter '{missing.Name}'.",
                instance.Id));
    }

    /// <summary>
    /// A parameter may target a writable property directly, or that property's binding, written as
    /// the property name plus "Binding". Example: "TextBinding" passes if "Text" is a writable
    /// simple property. "Binding" alone is rejected by the length check, which prevents an empty
    /// property name.
    /// </summary>
    private static bool IsSupportedParameterTarget(SceneNode node, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return false;
        if (IsWritableProperty(node, propertyName))
            return true;
        return propertyName.EndsWith("Binding", StringComparison.Ordinal)
            && propertyName.Length > "Binding".Length
            && IsWritableProperty(node, propertyName[..^"Binding".Length]);
    }

    private static bool IsWritableProperty(
        SceneNode node,
        string propertyName)
    {
        // Looks up the property by reflection on the node's runtime type plus SceneNode, ignoring
        // case, and takes the first match. It must have a setter and be a string, bool, int,
        // double or enum, nullable forms included. Collections and nested objects are rejected.
        var property = node.GetType().GetProperties()
            .Concat(typeof(SceneNode).GetProperties())
            .FirstOrDefault(candidate => candidate.Name.Equals(
                propertyName,
                StringComparison.OrdinalIgnoreCase));
        if (property is not { CanWrite: true })
            return false;

        var type = Nullable.GetUnderlyingType(property.PropertyType)
            ?? property.PropertyType;
        return type == typeof(string)
            || type == typeof(bool)
            || type == typeof(int)
            || type == typeof(double)
            || type.IsEnum;
    }

    /// <summary>
    /// Checks a component's published commands: unique and valid names, internal
    /// InvokeComponentCommand actions, forwarding cycles, and the command mappings of every
    /// instance of this component on screens and in other components.
    /// </summary>
    private static void ValidateComponentCommands(
        MetaProject project,
        ComponentDefinition component,
        ICollection<ModelDiagnostic> diagnostics)
    {
        // Duplicate command names are detected case-insensitively, so "Start" and "start" clash.
        foreach (var duplicate in component.Commands
            .GroupBy(command => command.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1))
            diagnostics.Add(new(
                "COMPONENT_COMMAND_DUPLICATE",
                DiagnosticSeverity.Error,
                $"Component '{component.Id}' publishes the command " +
                $"'{duplicate.Key}' more than once.",
                component.Id));

        foreach (var command in component.Commands)
        {
            if (!ComponentCommandSemantics.IsValidName(command.Name))
                diagnostics.Add(new(
                    "COMPONENT_COMMAND_INVALID_NAME",
                    DiagnosticSeverity.Error,
                    $"Component '{component.Id}' publishes command " +
                    $"'{command.Name}', which is not a usable name. A " +
                    $"command name starts with a letter or '_', continues " +
                    $"with letters, digits, '_' or '-', and is at most " +
                    "64 characters.",
                    component.Id));
        }

        // An internal action either forwards to a command of a nested instance, which
        // ParseForwardTarget splits into instance id and command name, or raises one of this
        // component's own commands.
        foreach (var node in component.Nodes)
            foreach (var handler in node.EventHandlers)
                foreach (var action in handler.Groups
                    .SelectMany(group => group.Actions))
                    if (action.ActionType == HmiActionType.InvokeComponentCommand)
                    {
                        var forward = ComponentCommandSemantics.ParseForwardTarget(
                            action.Target);
                        if (forward is var (instanceId, commandName))
                        {
                            var inner = component.Nodes.OfType<ComponentInstanceNode>()
                                .FirstOrDefault(candidate => string.Equals(
                                    candidate.Id,
                                    instanceId,
                                    StringComparison.Ordinal));
                            if (inner is null)
                            {
                                diagnostics.Add(new(
                                    "COMPONENT_COMMAND_INTERNAL_EVENT_INVALID",
                                    DiagnosticSeverity.Error,
                                    $"Node '{node.Id}' of component " +
                                    $"'{component.Id}' forwards to " +
                                    $"'{action.Target}', but '{instanceId}' is " +
                                    "not a component instance inside it.",
                                    component.Id));
                                continue;
                            }

                            var innerDefinition =
                                IndustrialComponentLibrary.Find(
                                    project,
                                    inner.DefinitionId);
                            // When the nested instance's definition cannot be found, the forwarded
                            // command is not checked here; the missing definition is reported as
                            // MODEL103 instead.
                            if (innerDefinition is not null
                                && ComponentCommandSemantics.Find(
                                    innerDefinition,
                                    commandName) is null)
                                diagnostics.Add(new(
                                    "COMPONENT_COMMAND_INTERNAL_EVENT_INVALID",
                                    DiagnosticSeverity.Error,
                                    $"Node '{node.Id}' of component " +
                                    $"'{component.Id}' forwards to command " +
                                    $"'{commandName}' of '{instanceId}', which " +
                                    $"that component does not publish.",
                                    component.Id));
                        }
                        else if (ComponentCommandSemantics.Find(
                            component,
                            action.Target) is null)
                            diagnostics.Add(new(
                                "COMPONENT_COMMAND_INTERNAL_EVENT_INVALID",
                                DiagnosticSeverity.Error,
                                $"Node '{node.Id}' of component " +
                                $"'{component.Id}' raises command " +
                                $"'{action.Target}', which the component does " +
                                "not publish. Commands: " + DescribeNames(
                                    component.Commands.Select(
                                        command => command.Name)) + ".",
                                component.Id));
                    }

        // Every published command is traced through the forwarding actions by FindCommandCycle,
        // and a returned chain is joined with arrows in the message.
        foreach (var command in component.Commands)
        {
            var cycle = FindCommandCycle(project, component, command.Name);
            if (cycle is { Count: > 1 })
                diagnostics.Add(new(
                    "COMPONENT_COMMAND_FORWARDING_CYCLE",
                    DiagnosticSeverity.Error,
                    $"Command forwarding loops in component " +
                    $"'{component.Id}': {string.Join(" → ", cycle)}.",
                    component.Id));
        }

        // Each placement of this component is checked against its definition as
        // IndustrialComponentLibrary resolves it. A placement that resolves to nothing is skipped.
        foreach (var placement in ComponentCommandInstances(project, component.Id))
        {
            var owner = placement.Owner;
            var instance = placement.Instance;
            var definition = IndustrialComponentLibrary.Find(
                project,
                instance.DefinitionId);
            if (definition is null)
                continue;

            // Every mapping key must name a command the definition publishes, looked up through
            // ComponentCommandSemantics.Find.
            foreach (var mapped in instance.CommandMappings.Keys)
                if (ComponentCommandSemantics.Find(definition, mapped) is null)
                    diagnostics.Add(new(
                        "COMPONENT_COMMAND_MAPPING_NOT_FOUND",
                        DiagnosticSeverity.Error,
                        $"Instance '{instance.Id}' on '{owner}' maps command " +
                        $"'{mapped}', which component '{definition.Id}' does " +
                        "not publish.",
                        instance.Id));

            // Every published command needs a mapping. A missing mapping is an Error if the
            // command is required and a Warning otherwise. A mapping that is present must have an
            // id and at least one action.
            foreach (var command in definition.Commands)
            {
                var mapped = instance.CommandMappings.TryGetValue(
                    command.Name,
                    out var current)
                        ? current
                        : null;
                if (mapped is null)
                    diagnostics.Add(new(
                        "COMPONENT_COMMAND_MAPPING_REQUIRED",
                        command.IsRequired
                            ? DiagnosticSeverity.Error
                            : DiagnosticSeverity.Warning,
                        $"Instance '{instance.Id}' on '{owner}' does not map " +
                        $"the {(command.IsRequired ? "required" : "optional")} " +
                        $"command '{command.Name}' of component " +
                        $"'{definition.Id}'. The command is visible as " +
                        "unmapped and does nothing until it is mapped.",
                        instance.Id));
                else if (mapped.Actions.Count == 0
                    || string.IsNullOrWhiteSpace(mapped.Id))
                    diagnostics.Add(new(
                        "COMPONENT_COMMAND_DANGLING",
                        DiagnosticSeverity.Error,
                        $"Command '{command.Name}' of instance '{instance.Id}' " +
                        $"is mapped to {(string.IsNullOrWhiteSpace(mapped.Id) ? "an unnamed action set" : "'" + mapped.Id + "'")}, which has " +
                        "no action to run.",
                        instance.Id));
            }
        }
    }

    /// <summary>
    /// Lazily yields each ComponentInstanceNode whose DefinitionId equals the component id, paired
    /// with the id of the screen or component that holds it. Faceplate nodes are not searched.
    /// </summary>
    private static IEnumerable<(string Owner, ComponentInstanceNode Instance)>
        ComponentCommandInstances(
            MetaProject project,
            string componentId)
    {
        foreach (var screen in project.Screens)
            foreach (var instance in screen.Nodes
                .OfType<ComponentInstanceNode>()
                .Where(item => string.Equals(
                    item.DefinitionId,
                    componentId,
                    StringComparison.Ordinal)))
                yield return (screen.Id, instance);

        foreach (var owner in project.Components)
            foreach (var instance in owner.Nodes
                .OfType<ComponentInstanceNode>()
                .Where(item => string.Equals(
                    item.DefinitionId,
                    componentId,
                    StringComparison.Ordinal)))
                yield return (owner.Id, instance);
    }

    /// <summary>
    /// Runs a depth-first search over command forwarding, starting from the given command. path
    /// holds the current chain of "componentId.command" identities and visited holds those on it.
    /// Visiting an identity already on the chain returns true, with path ending in the repeat.
    /// Example: A.Open forwarding to B.Open, which forwards back to A.Open, returns
    /// ["A.Open","B.Open","A.Open"].
    /// </summary>
    private static IReadOnlyList<string>? FindCommandCycle(
        MetaProject project,
        ComponentDefinition component,
        string commandName)
    {
        var path = new List<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        if (Visit(component, commandName))
            return path.ToArray();
        return null;

        bool Visit(ComponentDefinition owner, string name)
        {
            var identity = owner.Id + "." + name;
            // The identity is appended before the visited test, so a detected loop's path ends
            // with the repeated entry and the caller's Count > 1 check holds.
            path.Add(identity);
            if (!visited.Add(identity))
                return true;

            // The definition is resolved again through the library, falling back to the one passed
            // in. Every forwarding action in its nodes is followed. Targets that do not parse as
            // forwards, unknown instances and unknown definitions are skipped.
            var definition = IndustrialComponentLibrary.Find(
                project,
                owner.Id) ?? owner;
            foreach (var inner in definition.Nodes
                .SelectMany(node => node.EventHandlers)
                .SelectMany(handler => handler.Groups)
                .SelectMany(group => group.Actions)
                .Where(action => action.ActionType
                    == HmiActionType.InvokeComponentCommand))
            {
                var forward = ComponentCommandSemantics.ParseForwardTarget(
                    inner.Target);
                if (forward is not var (instanceId, innerCommand))
                    continue;
                var instance = definition.Nodes.OfType<ComponentInstanceNode>()
                    .FirstOrDefault(candidate => string.Equals(
                        candidate.Id,
                        instanceId,
                        StringComparison.Ordinal));
                if (instance is null)
                    continue;
                var innerDefinition = IndustrialComponentLibrary.Find(
                    project,
                    instance.DefinitionId);
                if (innerDefinition is not null && Visit(
                    innerDefinition,
                    innerCommand))
                    return true;
            }

            // Backtracking removes the identity from both the chain and the visited set. This way
            // a command reachable by two separate routes is not mistaken for a cycle.
            visited.Remove(identity);
            path.RemoveAt(path.Count - 1);
            return false;
        }
    }

    /// <summary>
    /// Joins the names with commas, or returns "none" when the sequence is empty, for use in
    /// messages.
    /// </summary>
    private static string DescribeNames(IEnumerable<string> names)
    {
        var materialized = names.ToArray();
        return materialized.Length == 0
            ? "none"
            : string.Join(", ", materialized);
    }
}
