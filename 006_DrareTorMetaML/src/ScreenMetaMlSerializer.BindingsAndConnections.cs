/*
 * Converts a screen's dynamic property bindings, process connections, screen-scoped HMI variables
 * and popup options between MetaML XML elements and project-model objects. Each Parse method reads
 * at most one container element, checks the attributes it allows and reports problems to a shared
 * diagnostics collection rather than throwing, dropping any entry whose required attributes are
 * missing. The Serialize methods go the other way and sort entries by ordinal keys, so the same
 * model always yields the same XML whatever order its lists are in. A container element is written
 * only when it has at least one child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

public sealed partial class ScreenMetaMlSerializer
{
    /// <summary>
    /// Fills node.PropertyBindings from the node's single DynamicBindings child, accepting Binding
    /// children that may in turn hold Range, Value and BitMask rule elements.
    /// </summary>
    private static void ParsePropertyBindings(
        XElement nodeElement,
        SceneNode node,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        XElement[] bindingElements = nodeElement.Elements(XName.Get("DynamicBindings")).ToArray();
        // A second DynamicBindings element is reported, but parsing goes on with the first one,
        // and any later duplicates are ignored.
        if (bindingElements.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML025",
                DiagnosticSeverity.Error,
                "A node can contain at most one <DynamicBindings> element.",
                bindingElements[1]));
        }

        if (bindingElements.Length == 0)
        {
            return;
        }
        // The allowed list is empty, so the container element itself is expected to carry no
        // attributes.
        ValidateAttributes(bindingElements[0], Array.Empty<string>(), diagnostics);

        foreach (XElement bindingElement in bindingElements[0].Elements())
        {
            if (bindingElement.Name != XName.Get("Binding"))
            {
                diagnostics.Add(CreateDiagnostic(
                    "METAML026",
                    DiagnosticSeverity.Error,
                    $"Element <{bindingElement.Name.LocalName}> is not supported inside <DynamicBindings>.",
                    bindingElement));
                continue;
            }

            // Every attribute the binding may carry is listed here, gradient ones included,
            // whatever the mode turns out to be.
            ValidateAttributes(
                bindingElement,
                new[] { "target", "source", "mode", "fallback", "badQuality", "trueValue", "falseValue", "gradientMinimum", "gradientMaximum", "gradientStart", "gradientEnd" },
                diagnostics);

            // Both required reads run before the null check, so a binding lacking both target and
            // source goes through ReadRequiredString with diagnostics for each of them rather than
            // stopping at the first.
            string? target = ReadRequiredString(bindingElement, "target", diagnostics);
            string? source = ReadRequiredString(bindingElement, "source", diagnostics);
            // When mode or badQuality is absent, the binding falls back to Direct mode and the
            // UseFallback policy.
            var mode = ReadEnum(bindingElement, "mode", PropertyBindingMode.Direct, diagnostics);
            var badQuality = ReadEnum(bindingElement, "badQuality", BadQualityPolicy.UseFallback, diagnostics);
            // Besides being present, source is also checked as a symbolic reference.
            ValidateSymbolicReference(bindingElement, "source", required: true, diagnostics);

            // A binding with no target or source is dropped, and its rule children are never
            // examined.
            if (target is null || source is null)
            {
                continue;
            }

            // When the gradient bounds are absent they become 0 and 100, while the other optional
            // strings are left null.
            var binding = new PropertyBindingDefinition
            {
                TargetProperty = target,
                SourceTagId = source,
                Mode = mode,
                FallbackValue = ReadOptionalString(bindingElement, "fallback"),
                BadQualityPolicy = badQuality,
                TrueValue = ReadOptionalString(bindingElement, "trueValue"),
                FalseValue = ReadOptionalString(bindingElement, "falseValue"),
                GradientMinimum = ReadOptionalDouble(bindingElement, "gradientMinimum", diagnostics) ?? 0,
                GradientMaximum = ReadOptionalDouble(bindingElement, "gradientMaximum", diagnostics) ?? 100,
                GradientStart = ReadOptionalString(bindingElement, "gradientStart"),
                GradientEnd = ReadOptionalString(bindingElement, "gradientEnd")
            };

            // Rule children are matched by name in turn, and each branch ends with continue, so
            // only unrecognised names reach the diagnostic at the bottom.
            foreach (XElement ruleElement in bindingElement.Elements())
            {
                if (ruleElement.Name == XName.Get("Range"))
                {
                    // A Range rule needs only a value, and either bound may be left out. The
                    // serializer sorts a missing minimum as negative infinity and a missing
                    // maximum as positive infinity.
                    ValidateAttributes(ruleElement, new[] { "minimum", "maximum", "value" }, diagnostics);
                    string? value = ReadRequiredString(ruleElement, "value", diagnostics);
                    if (value is not null)
                    {
                        binding.RangeRules.Add(new PropertyBindingRangeRule
                        {
                            Minimum = ReadOptionalDouble(ruleElement, "minimum", diagnostics),
                            Maximum = ReadOptionalDouble(ruleElement, "maximum", diagnostics),
                            Value = value
                        });
                    }
                    continue;
                }
                // A Value rule is kept only when both the source value and the output value are
                // present.
                if (ruleElement.Name == XName.Get("Value"))
                {
                    ValidateAttributes(ruleElement, new[] { "source", "value" }, diagnostics);
                    string? sourceValue = ReadRequiredString(ruleElement, "source", diagnostics);
                    string? value = ReadRequiredString(ruleElement, "value", diagnostics);
                    if (sourceValue is not null && value is not null)
                    {
                        binding.ValueRules.Add(new PropertyBindingValueRule { SourceValue = sourceValue, Value = value });
                    }
                    continue;
                }
                // A BitMask rule defaults to Exact matching and priority 0. A missing mask or
                // value drops the rule quietly, leaving the report to ReadRequiredString.
                if (ruleElement.Name == XName.Get("BitMask"))
                {
                    ValidateAttributes(ruleElement, new[] { "mask", "match", "priority", "value" }, diagnostics);
                    string? maskText = ReadRequiredString(ruleElement, "mask", diagnostics);
                    string? value = ReadRequiredString(ruleElement, "value", diagnostics);
                    var matchMode = ReadEnum(ruleElement, "match", BitMaskMatchMode.Exact, diagnostics);
                    int priority = ReadOptionalInt(ruleElement, "priority", diagnostics) ?? 0;
                    if (maskText is not null && value is not null)
                    {
                        // A mask that TryParseBitPattern rejects is reported as METAML035, and
                        // that rule is skipped while the binding is still kept.
                        if (!PropertyBindingSemantics.TryParseBitPattern(maskText, out ulong mask))
                        {
                            diagnostics.Add(CreateDiagnostic("METAML035", DiagnosticSeverity.Error, $"Bit mask '{maskText}' is not a decimal, hexadecimal (0x) or binary (0b) integer.", ruleElement));
                        }
                        else
                        {
                            binding.BitMaskRules.Add(new PropertyBindingBitMaskRule { Mask = mask, MatchMode = matchMode, Priority = priority, Value = value });
                        }
                    }
                    continue;
                }
                diagnostics.Add(CreateDiagnostic(
                    "METAML027",
                    DiagnosticSeverity.Error,
                    $"Element <{ruleElement.Name.LocalName}> is not supported inside <Binding>.",
                    ruleElement));
            }

            // The binding is added even when some of its rules were rejected, so a partly invalid
            // binding still appears on the node.
            node.PropertyBindings.Add(binding);
        }
    }

    /// <summary>
    /// Writes a DynamicBindings element holding one Binding per definition, ordered by target and
    /// then by source using ordinal comparison, so a reparse returns the same set in a fixed order.
    /// </summary>
    private static void SerializePropertyBindings(XElement nodeElement, IEnumerable<PropertyBindingDefinition> bindings)
    {
        XElement[] bindingElements = bindings
            .OrderBy(binding => binding.TargetProperty, StringComparer.Ordinal)
            .ThenBy(binding => binding.SourceTagId, StringComparer.Ordinal)
            .Select(binding =>
            {
                // Mode and badQuality are always written, even at their defaults, as enum names
                // taken from the values' string form.
                var element = new XElement("Binding",
                    new XAttribute("target", binding.TargetProperty),
                    new XAttribute("source", binding.SourceTagId),
                    new XAttribute("mode", binding.Mode),
                    new XAttribute("badQuality", binding.BadQualityPolicy));
                AddOptional(element, "fallback", binding.FallbackValue);
                AddOptional(element, "trueValue", binding.TrueValue);
                AddOptional(element, "falseValue", binding.FalseValue);
                // The gradient attributes are written only for Gradient mode. For any other mode
                // they are omitted, so a reparse gives 0, 100 and null in their place.
                if (binding.Mode == PropertyBindingMode.Gradient)
                {
                    element.Add(
                        new XAttribute("gradientMinimum", FormatNumber(binding.GradientMinimum)),
                        new XAttribute("gradientMaximum", FormatNumber(binding.GradientMaximum)));
                    AddOptional(element, "gradientStart", binding.GradientStart);
                    AddOptional(element, "gradientEnd", binding.GradientEnd);
                }
                // For example, rules (null..10), (10..20) and (null..5) come out as (null..5),
                // (null..10), (10..20), because a missing minimum ranks as negative infinity and
                // ties are then broken by maximum.
                foreach (PropertyBindingRangeRule rule in binding.RangeRules
                    .OrderBy(rule => rule.Minimum ?? double.NegativeInfinity)
                    .ThenBy(rule => rule.Maximum ?? double.PositiveInfinity)
                    .ThenBy(rule => rule.Value, StringComparer.Ordinal))
                {
                    // A bound is written only when it has a value, which keeps an open range open
                    // on reparse.
                    var ruleElement = new XElement("Range", new XAttribute("value", rule.Value));
                    if (rule.Minimum is double minimum)
                    {
                        ruleElement.Add(new XAttribute("minimum", FormatNumber(minimum)));
                    }
                    if (rule.Maximum is double maximum)
                    {
                        ruleElement.Add(new XAttribute("maximum", FormatNumber(maximum)));
                    }
                    element.Add(ruleElement);
                }
                foreach (PropertyBindingValueRule rule in binding.ValueRules
                    .OrderBy(rule => rule.SourceValue, StringComparer.Ordinal)
                    .ThenBy(rule => rule.Value, StringComparer.Ordinal))
                {
                    element.Add(new XElement("Value",
                        new XAttribute("source", rule.SourceValue),
                        new XAttribute("value", rule.Value)));
                }
                // Rules with higher priority come first. For example, priorities 0, 5 and -1 are
                // written in the order 5, 0, -1, with ties broken by mask, then match mode, then
                // value.
                foreach (PropertyBindingBitMaskRule rule in binding.BitMaskRules
                    .OrderByDescending(rule => rule.Priority)
                    .ThenBy(rule => rule.Mask)
                    .ThenBy(rule => rule.MatchMode)
                    .ThenBy(rule => rule.Value, StringComparer.Ordinal))
                {
                    // The mask is always written as uppercase hexadecimal, so a mask of 10 becomes
                    // "0xA" whatever form it was read from.
                    element.Add(new XElement("BitMask",
                        new XAttribute("mask", $"0x{rule.Mask:X}"),
                        new XAttribute("match", rule.MatchMode),
                        new XAttribute("priority", rule.Priority),
                        new XAttribute("value", rule.Value)));
                }
                return element;
            })
            .ToArray();

        // A node with no bindings gets no empty DynamicBindings element.
        if (bindingElements.Length > 0)
        {
            nodeElement.Add(new XElement("DynamicBindings", bindingElements));
        }
    }

    /// <summary>
    /// Appends ProcessConnection entries from the root's ProcessConnections element to connections.
    /// Each entry needs an id plus both endpoint node and port ids, and may carry ordered Waypoint
    /// children.
    /// </summary>
    private static void ParseProcessConnections(
        XElement root,
        IList<ProcessConnectionDefinition> connections,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        XElement[] connectionElements = root.Elements(XName.Get("ProcessConnections")).ToArray();
        // Unlike the other sections, a duplicate ProcessConnections element stops parsing
        // entirely, so no connections are read from any copy.
        if (connectionElements.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML020",
                DiagnosticSeverity.Error,
                "A screen can contain at most one <ProcessConnections> element.",
                connectionElements[1]));
            return;
        }
        if (connectionElements.Length == 0)
        {
            return;
        }

        ValidateAttributes(connectionElements[0], Array.Empty<string>(), diagnostics);
        foreach (XElement connectionElement in connectionElements[0].Elements())
        {
            if (connectionElement.Name != XName.Get("ProcessConnection"))
            {
                diagnostics.Add(CreateDiagnostic(
                    "METAML021",
                    DiagnosticSeverity.Error,
                    $"Element <{connectionElement.Name.LocalName}> is not supported inside <ProcessConnections>.",
                    connectionElement));
                continue;
            }
            ValidateAttributes(connectionElement, new[] { "id", "from", "fromPort", "to", "toPort", "routeMode", "thickness", "state", "medium", "showFlow", "flowDirection" }, diagnostics);
            string? id = ReadRequiredString(connectionElement, "id", diagnostics);
            string? from = ReadRequiredString(connectionElement, "from", diagnostics);
            string? fromPort = ReadRequiredString(connectionElement, "fromPort", diagnostics);
            string? to = ReadRequiredString(connectionElement, "to", diagnostics);
            string? toPort = ReadRequiredString(connectionElement, "toPort", diagnostics);
            // All five reads run before this check. Missing any one of the five attributes drops
            // the whole connection, together with its waypoints.
            if (id is null || from is null || fromPort is null || to is null || toPort is null) continue;
            // Defaults used when attributes are absent: Orthogonal routing, thickness 8, state
            // "Unknown", medium "Other", showFlow false and flowDirection "forward".
            var connection = new ProcessConnectionDefinition(id, from, fromPort, to, toPort)
            {
                RouteMode = ReadEnum(connectionElement, "routeMode", ProcessRouteMode.Orthogonal, diagnostics),
                Thickness = ReadOptionalDouble(connectionElement, "thickness", diagnostics) ?? 8,
                State = ReadOptionalString(connectionElement, "state") ?? "Unknown",
                Medium = ReadOptionalString(connectionElement, "medium") ?? "Other",
                ShowFlow = ReadOptionalBool(connectionElement, "showFlow", diagnostics) ?? false,
                FlowDirection = ReadOptionalString(connectionElement, "flowDirection") ?? "forward"
            };
            // Only children named Waypoint are read here, and other children are passed over
            // without a diagnostic. A waypoint missing either coordinate is dropped, and the rest
            // keep their document order.
            foreach (XElement waypointElement in connectionElement.Elements("Waypoint"))
            {
                ValidateAttributes(waypointElement, new[] { "x", "y" }, diagnostics);
                double? x = ReadOptionalDouble(waypointElement, "x", diagnostics);
                double? y = ReadOptionalDouble(waypointElement, "y", diagnostics);
                if (x is not null && y is not null) connection.ManualWaypoints.Add(new ProcessWaypoint(x.Value, y.Value));
            }
            connections.Add(connection);
        }
    }

    /// <summary>
    /// Writes one ProcessConnection per definition, ordered by id, with every attribute written
    /// even when it holds its default.
    /// </summary>
    private static void SerializeProcessConnections(
        XElement root,
        IEnumerable<ProcessConnectionDefinition> connections)
    {
        // Waypoints are written in list order, not sorted, because their order defines the route.
        // When there are none, the null content adds nothing to the element, and the bool ShowFlow
        // is written as "true" or "false".
        XElement[] connectionElements = connections
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => new XElement("ProcessConnection",
                new XAttribute("id", item.Id),
                new XAttribute("from", item.From.NodeId), new XAttribute("fromPort", item.From.PortId),
                new XAttribute("to", item.To.NodeId), new XAttribute("toPort", item.To.PortId),
                new XAttribute("routeMode", item.RouteMode),
                new XAttribute("thickness", FormatNumber(item.Thickness)),
                new XAttribute("state", item.State),
                new XAttribute("medium", item.Medium),
                new XAttribute("showFlow", item.ShowFlow),
                new XAttribute("flowDirection", item.FlowDirection),
                item.ManualWaypoints.Count == 0 ? null : item.ManualWaypoints.Select(point => new XElement("Waypoint", new XAttribute("x", FormatNumber(point.X)), new XAttribute("y", FormatNumber(point.Y)))))).ToArray();
        if (connectionElements.Length > 0) root.Add(new XElement("ProcessConnections", connectionElements));
    }

    /// <summary>
    /// Adds Variable entries from the owner's single HmiVariables element to variables. Each entry
    /// needs an id and a name, and is bound to the screen whose id is passed in.
    /// </summary>
    private static void ParseHmiVariables(
        XElement owner,
        ICollection<HmiVariableDefinition> variables,
        string screenId,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        XElement[] sections = owner.Elements(XName.Get("HmiVariables")).ToArray();
        // A duplicate section is reported, and only the first one is read.
        if (sections.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML028",
                DiagnosticSeverity.Error,
                "A screen can contain at most one <HmiVariables> element.",
                sections[1]));
        }
        if (sections.Length == 0)
        {
            return;
        }

        ValidateAttributes(sections[0], Array.Empty<string>(), diagnostics);
        foreach (XElement variableElement in sections[0].Elements())
        {
            if (variableElement.Name != XName.Get("Variable"))
            {
                diagnostics.Add(CreateDiagnostic(
                    "METAML029",
                    DiagnosticSeverity.Error,
                    $"Element <{variableElement.Name.LocalName}> is not supported inside <HmiVariables>.",
                    variableElement));
                continue;
            }
            ValidateAttributes(variableElement, new[] { "id", "name", "description", "type", "initial", "persistent" }, diagnostics);
            string? id = ReadRequiredString(variableElement, "id", diagnostics);
            string? name = ReadRequiredString(variableElement, "name", diagnostics);
            // A variable missing its id or name is skipped after both reads have reported.
            if (id is null || name is null) continue;
            // The XML never carries scope or screen id. Every parsed variable is given Screen
            // scope and the caller's screenId, and absent fields default to an empty description,
            // Double type, an empty initial value and not persistent.
            variables.Add(new HmiVariableDefinition
            {
                Id = id, Name = name,
                Description = ReadOptionalString(variableElement, "description") ?? string.Empty,
                DataType = ReadEnum(variableElement, "type", HmiVariableType.Double, diagnostics),
                InitialValue = ReadOptionalString(variableElement, "initial") ?? string.Empty,
                Persistent = ReadOptionalBool(variableElement, "persistent", diagnostics) ?? false,
                Scope = HmiVariableScope.Screen, ScreenId = screenId
            });
        }
    }

    /// <summary>
    /// Writes Variable elements sorted by id. Scope and screen id are not written, because parsing
    /// supplies them again from context.
    /// </summary>
    private static void SerializeHmiVariables(
        XElement owner,
        IEnumerable<HmiVariableDefinition> variables)
    {
        // A description that is empty or only whitespace is left out, so on reparse it comes back
        // as an empty string. The initial attribute is always written, as an empty string when the
        // value is null.
        XElement[] variableElements = variables
            .OrderBy(variable => variable.Id, StringComparer.Ordinal)
            .Select(variable => new XElement("Variable",
                new XAttribute("id", variable.Id), new XAttribute("name", variable.Name),
                string.IsNullOrWhiteSpace(variable.Description) ? null : new XAttribute("description", variable.Description),
                new XAttribute("type", variable.DataType), new XAttribute("initial", variable.InitialValue ?? string.Empty),
                new XAttribute("persistent", variable.Persistent)))
            .ToArray();
        if (variableElements.Length > 0) owner.Add(new XElement("HmiVariables", variableElements));
    }

    /// <summary>
    /// Sets the fields of an existing PopupScreenOptions from the owner's PopupOptions element.
    /// When that element is absent, options is left untouched.
    /// </summary>
    private static void ParsePopupOptions(XElement owner, PopupScreenOptions options, ICollection<MetaMlDiagnostic> diagnostics)
    {
        XElement[] sections = owner.Elements(XName.Get("PopupOptions")).ToArray();
        // The extra element is reported, and settings are taken from the first one only.
        if (sections.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic("METAML037", DiagnosticSeverity.Error,
                "A screen can contain at most one <PopupOptions> element.", sections[1]));
        }
        if (sections.Length == 0)
        {
            return;
        }

        // PopupOptions is read from attributes only, and its child elements are not checked.
        XElement e = sections[0];
        ValidateAttributes(e, new[] { "title", "modal", "draggable", "resizable", "showCloseButton",
            "closeOnEscape", "closeOnOutsideClick", "closeOnNavigate", "allowMultipleInstances", "position",
            "initialX", "initialY", "minWidth", "minHeight", "maxWidth", "maxHeight", "overlayColor", "overlayOpacity" }, diagnostics);
        // Once the element is present, every property is assigned. Any attribute left out resets
        // its field to the default here, such as modal true or resizable false, and does not keep
        // the value options held before.
        options.Title = ReadOptionalString(e, "title") ?? string.Empty;
        options.Modal = ReadOptionalBool(e, "modal", diagnostics) ?? true;
        options.Draggable = ReadOptionalBool(e, "draggable", diagnostics) ?? true;
        options.Resizable = ReadOptionalBool(e, "resizable", diagnostics) ?? false;
        options.ShowCloseButton = ReadOptionalBool(e, "showCloseButton", diagnostics) ?? true;
        options.CloseOnEscape = ReadOptionalBool(e, "closeOnEscape", diagnostics) ?? true;
        options.CloseOnOutsideClick = ReadOptionalBool(e, "closeOnOutsideClick", diagnostics) ?? false;
        options.CloseOnNavigate = ReadOptionalBool(e, "closeOnNavigate", diagnostics) ?? true;
        options.AllowMultipleInstances = ReadOptionalBool(e, "allowMultipleInstances", diagnostics) ?? false;
        options.Position = ReadEnum(e, "position", PopupPosition.Center, diagnostics);
        // InitialX, InitialY, MaxWidth and MaxHeight stay null when absent, while the minimum
        // sizes default to 120 by 80.
        options.InitialX = ReadOptionalDouble(e, "initialX", diagnostics);
        options.InitialY = ReadOptionalDouble(e, "initialY", diagnostics);
        options.MinWidth = ReadOptionalDouble(e, "minWidth", diagnostics) ?? 120;
        options.MinHeight = ReadOptionalDouble(e, "minHeight", diagnostics) ?? 80;
        options.MaxWidth = ReadOptionalDouble(e, "maxWidth", diagnostics);
        options.MaxHeight = ReadOptionalDouble(e, "maxHeight", diagnostics);
        options.OverlayColor = ReadOptionalString(e, "overlayColor") ?? "#000000";
        // Without overlay attributes, the overlay is colour "#000000" at opacity 0.45.
        options.OverlayOpacity = ReadOptionalDouble(e, "overlayOpacity", diagnostics) ?? 0.45;
    }
}
