/*
 * Turns one MetaML XML element into a scene node, reporting each problem as a diagnostic instead
 * of throwing. ParseNode first uses the element name to pick the attributes that element kind may
 * carry, and rejects unknown names. It then reads the shared id and geometry attributes and builds
 * the concrete node, either inline or through a Parse* helper for that kind. Next it checks
 * symbolic references, bindings, events and child elements. Geometry, layer and the common
 * settings from ApplyCommon are applied to the node last. All of these steps add to the same
 * diagnostics collection, so one call can report several problems.
 */
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

public sealed partial class ScreenMetaMlSerializer
{
    /// <summary>
    /// Returns null only for an unsupported element name or when one of id, x, y, width or height
    /// could not be read. Any other problem found later, such as a bad reference or a duplicated
    /// override, is added to diagnostics, but the node is still returned.
    /// </summary>
    private static SceneNode? ParseNode(XElement element, ICollection<MetaMlDiagnostic> diagnostics)
    {
        // Each case lists only the attributes specific to that kind. Shared attributes such as id,
        // x, zIndex or layerId are not named here, so ValidateAttributes decides how those are
        // treated. Kinds that share one list, like the nine vector shapes, accept each other's
        // attributes even where a given shape does not read them.
        var allowedAttributes = element.Name.LocalName switch
        {
            "Rectangle" or "Circle" => Attributes(),
            "Gauge" => Attributes("binding", "unit", "minimum", "maximum"),
            "Lamp" => Attributes("binding", "text"),
            "Button" => Attributes("text", "binding", "command", "action", "target", "normalImage", "pressedImage", "disabledImage", "states", "stateImages", "noDataImage", "imageStretch"),
            "Text" => Attributes("text", "binding", "valueFormat", "unit", "emptyText", "badQualityText", "borderEnabled", "textOverflow", "marqueeSpeed", "marqueeDelay", "marqueeDirection"),
            "DiscreteIndicator" => Attributes("binding", "onText", "offText", "noDataText", "onColor", "offColor", "noDataColor", "inverted", "onImage", "offImage", "noDataImage", "imageStretch"),
            "MultiStateIndicator" => Attributes("binding", "states", "noDataText", "noDataColor", "stateImages", "noDataImage", "imageStretch"),
            "Image" => Attributes("asset", "stretch"),
            "ComponentInstance" => Attributes("definition", "context", "definitionVersion"),
            "NavigationMenu" => Attributes("menuId", "orientation", "presentation", "submenuMode", "showIcons", "showBadges", "showSearch", "showBackButton", "showForwardButton", "showBreadcrumbs", "initiallyCollapsed", "closeOnNavigate", "itemSpacing", "indent", "itemColor", "hoverColor", "activeColor", "borderColor", "borderWidth"),
            "Cross" or "Arrow" or "Line" or "Path" or "BezierPath" or "Arc" or "Polyline" or "Triangle" or "Polygon" => Attributes("points", "pathData", "pathViewBoxX", "pathViewBoxY", "pathViewBoxWidth", "pathViewBoxHeight", "arcStartAngle", "arcEndAngle", "closed", "smooth", "lineCap", "lineJoin", "armThickness", "arrowHeadLength", "arrowHeadWidth", "arrowAtStart", "arrowAtEnd", "startEndpointShape", "endEndpointShape", "startEndpointSize", "endEndpointSize", "startEndpointDirection", "endEndpointDirection"),
            "TextInput" or "NumericInput" or "PasswordInput" => Attributes("binding", "command", "placeholder", "initialValue", "minimum", "maximum", "step", "decimals", "unit", "maxLength", "multiline", "pattern", "maskCharacter", "showRevealButton", "clearAfterWrite", "readOnly", "showButtons", "disableManualInput", "disableMouseWheel", "writeTrigger", "confirmWrite"),
            "CheckBox" or "ComboBox" or "ToggleButton" or "RadioButton" => Attributes("binding", "command", "text", "onText", "offText", "onValue", "offValue", "selectedValue", "groupName", "options", "allowIndeterminate", "inverted", "allowEmpty", "readOnly", "confirmWrite", "activeFill"),
            "Clock" or "Time" or "DateTime" or "Interval" => Attributes("binding", "command", "source", "editable", "clockDisplayMode", "dateFormat", "timeFormat", "format", "timeZoneId", "showSeconds", "blinkSeparator", "stepSeconds", "durationUnit", "allowNegative", "confirmWrite"),
            "VerticalSlider" or "HorizontalSlider" => Attributes("binding", "command", "orientation", "minimum", "maximum", "step", "reversed", "showTicks", "showValue", "continuousWrite", "activeFill", "readOnly", "thumbFill", "thumbWidth", "thumbCornerRadius", "thumbStrokeWidth", "thumbStroke"),
            "VerticalRangeSlider" or "HorizontalRangeSlider" => Attributes("lowerBinding", "lowerCommand", "upperBinding", "upperCommand", "orientation", "minimum", "maximum", "step", "minimumSpan", "reversed", "allowCross", "showValue", "continuousWrite", "activeFill", "readOnly", "precision", "thumbFill", "thumbWidth", "thumbCornerRadius", "thumbStrokeWidth", "thumbStroke"),
            "VerticalProgress" or "HorizontalProgress" => Attributes("binding", "orientation", "minimum", "maximum", "reversed", "showValue", "showPercent", "unit", "thresholdMode", "warningThreshold", "alarmThreshold", "normalColor", "warningColor", "alarmColor", "showScale", "majorDivisions", "minorDivisions", "showScaleLabels", "scaleColor", "scalePlacement"),
            "AlarmGauge" or "NeedleGauge" or "AnalogGauge" => Attributes("binding", "gaugeStyle", "minimum", "maximum", "startAngle", "endAngle", "majorDivisions", "minorDivisions", "unit", "decimals", "showValue", "showScaleLabels", "scaleColor", "needleColor", "normalColor", "warningColor", "alarmColor", "warningThreshold", "alarmThreshold", "thresholdDisplay", "dampingMilliseconds", "alarmZones"),
            "ColorPicker" => Attributes("binding", "command", "valueFormat", "allowAlpha", "palette", "showCode", "confirmWrite"),
            "EventIndicator" => Attributes("source", "filter", "journalId", "objectFilter", "refreshIntervalMs", "conditions", "showCount", "blinkOnNew", "normalColor", "warningColor", "alarmColor", "clickAction", "target"),
            _ => null
        };

        // The null arm of the switch above is the only way an element name reaches this point.
        // This makes the first switch the whitelist of supported element kinds.
        if (allowedAttributes is null)
        {
            // Nothing else about the element is read or checked after this, so its attributes and
            // children get no diagnostics of their own.
            diagnostics.Add(CreateDiagnostic("METAML004", DiagnosticSeverity.Error, $"Element <{element.Name.LocalName}> is not supported in MetaML v1.0.", element));
            return null;
        }

        // Attribute checks run before any value is read. An unexpected attribute is therefore
        // reported even when the required values below turn out to be missing.
        ValidateAttributes(element, allowedAttributes, diagnostics);

        // All five required values are read before the null check below. This gives each reader
        // the diagnostics collection in the same pass, so more than one missing or malformed value
        // can be reported for a single element.
        var id = ReadRequiredString(element, "id", diagnostics);
        var x = ReadRequiredDouble(element, "x", diagnostics);
        var y = ReadRequiredDouble(element, "y", diagnostics);
        var width = ReadRequiredDouble(element, "width", diagnostics);
        var height = ReadRequiredDouble(element, "height", diagnostics);
        // The optional common values fall back to zIndex 0, visible true and locked false when the
        // attribute is absent.
        var zIndex = ReadOptionalInt(element, "zIndex", diagnostics) ?? 0;
        var visible = ReadOptionalBool(element, "visible", diagnostics) ?? true;
        var locked = ReadOptionalBool(element, "locked", diagnostics) ?? false;

        // No diagnostic is added at this point; reporting the missing or bad value is left to the
        // Read* calls above. The zIndex, visible and locked results are discarded along with the
        // element.
        if (id is null || x is null || y is null || width is null || height is null)
        {
            return null;
        }

        // Every name that passes the first switch must have an arm here, because the discard arm
        // throws UnreachableException. Adding a kind to the attribute table without adding it here
        // would therefore throw at run time rather than produce a diagnostic. Absent optional
        // attributes fall back to fixed defaults. For example, a Gauge with no minimum or maximum
        // spans 0 to 100. A Button whose action is missing or cannot be parsed case-insensitively
        // becomes WriteTag without a diagnostic, so "navigatescreen" gives NavigateScreen while
        // "goto" gives WriteTag. A Text node's Binding has no fallback and stays null when absent,
        // unlike the other kinds, which use string.Empty.
        SceneNode node = element.Name.LocalName switch
        {
            "Rectangle" => new RectangleNode(id),
            "Circle" => new CircleNode(id),
            "Gauge" => new GaugeNode(id)
            {
                Binding = ReadOptionalString(element, "binding") ?? string.Empty,
                Unit = ReadOptionalString(element, "unit") ?? string.Empty,
                Minimum = ReadOptionalDouble(element, "minimum", diagnostics) ?? 0,
                Maximum = ReadOptionalDouble(element, "maximum", diagnostics) ?? 100
            },
            "Lamp" => new LampNode(id)
            {
                Binding = ReadOptionalString(element, "binding") ?? string.Empty,
                Text = ReadOptionalString(element, "text") ?? string.Empty
            },
            "Button" => new ButtonNode(id)
            {
                Text = ReadOptionalString(element, "text") ?? string.Empty,
                Binding = ReadOptionalString(element, "binding") ?? string.Empty,
                Command = ReadOptionalString(element, "command") ?? string.Empty,
                ActionType = Enum.TryParse<ButtonActionType>(ReadOptionalString(element, "action"), true, out var actionType) ? actionType : ButtonActionType.WriteTag,
                ActionTarget = ReadOptionalString(element, "target") ?? string.Empty,
                NormalImageAssetId = ReadOptionalString(element, "normalImage") ?? string.Empty,
                PressedImageAssetId = ReadOptionalString(element, "pressedImage") ?? string.Empty,
                DisabledImageAssetId = ReadOptionalString(element, "disabledImage") ?? string.Empty,
                States = ReadOptionalString(element, "states") ?? "0=0=#64748B;1=1=#35C77A",
                StateImages = ReadOptionalString(element, "stateImages") ?? string.Empty,
                NoDataImageAssetId = ReadOptionalString(element, "noDataImage") ?? string.Empty,
                ImageStretch = ReadOptionalString(element, "imageStretch") ?? "Uniform"
            },
            "Text" => new TextNode(id)
            {
                Text = ReadOptionalString(element, "text") ?? string.Empty,
                Binding = ReadOptionalString(element, "binding"),
                ValueFormat = ReadOptionalString(element, "valueFormat") ?? string.Empty,
                Unit = ReadOptionalString(element, "unit") ?? string.Empty,
                EmptyText = ReadOptionalString(element, "emptyText") ?? "—",
                BadQualityText = ReadOptionalString(element, "badQualityText") ?? "###",
                BorderEnabled = ReadOptionalBool(element, "borderEnabled", diagnostics) ?? false,
                TextOverflow = ReadEnum<TextOverflowMode>(element, "textOverflow", TextOverflowMode.Clip, diagnostics),
                MarqueeSpeed = ReadOptionalDouble(element, "marqueeSpeed", diagnostics) ?? 40.0,
                MarqueeDelay = ReadOptionalDouble(element, "marqueeDelay", diagnostics) ?? 1.0,
                MarqueeDirection = ReadEnum<MarqueeDirection>(element, "marqueeDirection", MarqueeDirection.Left, diagnostics)
            },
            "DiscreteIndicator" => new DiscreteIndicatorNode(id)
            {
                Binding = ReadOptionalString(element, "binding") ?? string.Empty,
                OnText = ReadOptionalString(element, "onText") ?? "1",
                OffText = ReadOptionalString(element, "offText") ?? "0",
                NoDataText = ReadOptionalString(element, "noDataText") ?? "—",
                OnColor = ReadOptionalString(element, "onColor") ?? "#35C77A",
                OffColor = ReadOptionalString(element, "offColor") ?? "#64748B",
                NoDataColor = ReadOptionalString(element, "noDataColor") ?? "#F06A6A",
                Inverted = ReadOptionalBool(element, "inverted", diagnostics) ?? false,
                OnImageAssetId = ReadOptionalString(element, "onImage") ?? string.Empty,
                OffImageAssetId = ReadOptionalString(element, "offImage") ?? string.Empty,
                NoDataImageAssetId = ReadOptionalString(element, "noDataImage") ?? string.Empty,
                ImageStretch = ReadOptionalString(element, "imageStretch") ?? "Uniform"
            },
            "MultiStateIndicator" => new MultiStateIndicatorNode(id)
            {
                Binding = ReadOptionalString(element, "binding") ?? string.Empty,
                States = ReadOptionalString(element, "states") ?? "0=0=#64748B;1=1=#35C77A",
                NoDataText = ReadOptionalString(element, "noDataText") ?? "—",
                NoDataColor = ReadOptionalString(element, "noDataColor") ?? "#F06A6A",
                StateImages = ReadOptionalString(element, "stateImages") ?? string.Empty,
                NoDataImageAssetId = ReadOptionalString(element, "noDataImage") ?? string.Empty,
                ImageStretch = ReadOptionalString(element, "imageStretch") ?? "Uniform"
            },
            "Image" => new ImageNode(id)
            {
                AssetId = ReadOptionalString(element, "asset") ?? string.Empty,
                Stretch = ReadOptionalString(element, "stretch") ?? "Uniform"
            },
            "ComponentInstance" => new ComponentInstanceNode(id)
            {
                DefinitionId = ReadOptionalString(element, "definition") ?? string.Empty,
                DefinitionVersion = ReadOptionalString(element, "definitionVersion") ?? string.Empty,
                Context = ReadOptionalString(element, "context") ?? string.Empty
            },
            "NavigationMenu" => new NavigationMenuNode(id)
            {
                MenuId = ReadOptionalString(element, "menuId") ?? string.Empty,
                Orientation = ReadEnum<NavigationOrientation>(element, "orientation", NavigationOrientation.Vertical, diagnostics),
                Presentation = ReadEnum<NavigationPresentation>(element, "presentation", NavigationPresentation.Sidebar, diagnostics),
                SubmenuMode = ReadEnum<NavigationSubmenuMode>(element, "submenuMode", NavigationSubmenuMode.Accordion, diagnostics),
                ShowIcons = ReadOptionalBool(element, "showIcons", diagnostics) ?? true,
                ShowBadges = ReadOptionalBool(element, "showBadges", diagnostics) ?? true,
                ShowSearch = ReadOptionalBool(element, "showSearch", diagnostics) ?? false,
                ShowBackButton = ReadOptionalBool(element, "showBackButton", diagnostics) ?? false,
                ShowForwardButton = ReadOptionalBool(element, "showForwardButton", diagnostics) ?? false,
                ShowBreadcrumbs = ReadOptionalBool(element, "showBreadcrumbs", diagnostics) ?? false,
                InitiallyCollapsed = ReadOptionalBool(element, "initiallyCollapsed", diagnostics) ?? false,
                CloseOnNavigate = ReadOptionalBool(element, "closeOnNavigate", diagnostics) ?? false,
                ItemSpacing = ReadOptionalDouble(element, "itemSpacing", diagnostics) ?? 4,
                Indent = ReadOptionalDouble(element, "indent", diagnostics) ?? 16,
                ItemColor = ReadOptionalString(element, "itemColor") ?? "#263A5B",
                HoverColor = ReadOptionalString(element, "hoverColor") ?? "#35507C",
                ActiveColor = ReadOptionalString(element, "activeColor") ?? "#2F7DE1",
                BorderColor = ReadOptionalString(element, "borderColor") ?? "#3D4A5D",
                BorderWidth = ReadOptionalDouble(element, "borderWidth", diagnostics) ?? 1
            },
            "Line" => ParseVector(element, id, VectorGraphicKind.Line, diagnostics)!,
            "BezierPath" => ParseVector(element, id, VectorGraphicKind.BezierPath, diagnostics)!,
            "Arc" => ParseVector(element, id, VectorGraphicKind.Arc, diagnostics)!,
            "Path" => ParseVector(element, id, VectorGraphicKind.Path, diagnostics)!,
            "Polyline" => ParseVector(element, id, VectorGraphicKind.Polyline, diagnostics)!,
            "Polygon" => ParseVector(element, id, VectorGraphicKind.Polygon, diagnostics)!,
            "Triangle" => ParseVector(element, id, VectorGraphicKind.Triangle, diagnostics)!,
            "Cross" => ParseVector(element, id, VectorGraphicKind.Cross, diagnostics)!,
            "Arrow" => ParseVector(element, id, VectorGraphicKind.Arrow, diagnostics)!,
            "NumericInput" => ParseInput(element, id, InputKind.NumericInput, diagnostics),
            "TextInput" => ParseInput(element, id, InputKind.TextInput, diagnostics),
            "PasswordInput" => ParseInput(element, id, InputKind.PasswordInput, diagnostics),
            "ToggleButton" => ParseChoice(element, id, ChoiceKind.ToggleButton, diagnostics),
            "RadioButton" => ParseChoice(element, id, ChoiceKind.RadioButton, diagnostics),
            "CheckBox" => ParseChoice(element, id, ChoiceKind.CheckBox, diagnostics),
            "ComboBox" => ParseChoice(element, id, ChoiceKind.ComboBox, diagnostics),
            "Clock" => ParseTemporal(element, id, TemporalKind.Clock, diagnostics),
            "DateTime" => ParseTemporal(element, id, TemporalKind.DateTime, diagnostics),
            "Time" => ParseTemporal(element, id, TemporalKind.Time, diagnostics),
            "Interval" => ParseTemporal(element, id, TemporalKind.Interval, diagnostics),
            "HorizontalSlider" => ParseSlider(element, id, ComponentOrientation.Horizontal, diagnostics),
            "VerticalSlider" => ParseSlider(element, id, ComponentOrientation.Vertical, diagnostics),
            "HorizontalRangeSlider" => ParseRangeSlider(element, id, ComponentOrientation.Horizontal, diagnostics),
            "VerticalRangeSlider" => ParseRangeSlider(element, id, ComponentOrientation.Vertical, diagnostics),
            "HorizontalProgress" => ParseProgress(element, id, ComponentOrientation.Horizontal, diagnostics),
            "VerticalProgress" => ParseProgress(element, id, ComponentOrientation.Vertical, diagnostics),
            "NeedleGauge" => ParseNeedleGauge(element, id, NeedleGaugeStyle.Arc, diagnostics),
            "AnalogGauge" => ParseNeedleGauge(element, id, NeedleGaugeStyle.Circular, diagnostics),
            "AlarmGauge" => ParseNeedleGauge(element, id, NeedleGaugeStyle.Alarm, diagnostics),
            "ColorPicker" => ParseColorPicker(element, id, diagnostics),
            "EventIndicator" => ParseEventIndicator(element, id, diagnostics),
            _ => throw new UnreachableException()
        };

        // For these three kinds, the binding attribute is passed to ValidateSymbolicReference with
        // the flag false. Buttons and component definitions below pass true instead.
        if (node is GaugeNode or LampNode or TextNode)
        {
            ValidateSymbolicReference(element, "binding", false, diagnostics);
        }

        // An image's asset attribute is checked the same way as the bindings above.
        if (node is ImageNode)
        {
            ValidateSymbolicReference(element, "asset", false, diagnostics);
        }

        // Which button attribute gets checked depends on the action type that was resolved above,
        // not on which attributes are present.
        if (node is ButtonNode buttonForReference)
        {
            // An absent or unparsable action attribute also lands here, because the parse above
            // falls back to WriteTag.
            if (buttonForReference.ActionType == ButtonActionType.WriteTag)
            {
                // For a tag write, the command attribute is checked with the flag set to true,
                // even when the command attribute was left out.
                ValidateSymbolicReference(element, "command", true, diagnostics);
            }
            else if (buttonForReference is { ActionType: ButtonActionType.NavigateScreen })
            {
                // For screen navigation, the target attribute is checked instead of command. Any
                // other action type leaves both attributes unchecked here.
                ValidateSymbolicReference(element, "target", true, diagnostics);
            }
        }

        // GetNodeReferences pairs an attribute name (Item1) with the value read from the built
        // node (Item2). Each pair is checked with the flag false.
        foreach (var reference in GetNodeReferences(node))
        {
            // Blank or null values are skipped, so an optional reference that was left empty
            // produces no diagnostic. For example, a binding that fell back to string.Empty is not
            // checked.
            if (!string.IsNullOrWhiteSpace(reference.Item2))
            {
                ValidateSymbolicReference(element, reference.Item1, false, diagnostics);
            }
        }
        // Bindings and event handlers are parsed for every kind, after construction, because they
        // write into the node instance that was just created.
        ParsePropertyBindings(element, node, diagnostics);
        // The handlers go straight into the node's own EventHandlers collection.
        ParseEventHandlers(element, node.EventHandlers, diagnostics);

        // Only a component instance may have child elements other than DynamicBindings and Events.
        if (node is ComponentInstanceNode component)
        {
            // The definition attribute is checked with the flag true, even when it is empty.
            ValidateSymbolicReference(element, "definition", true, diagnostics);
            // CommandMappings children are excluded from this loop because the loop further down
            // handles them. DynamicBindings and Events are assumed to be handled by the binding
            // and event parsers above.
            foreach (var child in element.Elements().Where(child => child.Name != "DynamicBindings" && child.Name != "Events" && child.Name != "CommandMappings"))
            {
                // A ParameterBinding maps a component parameter to a source. Only the parameter
                // name must match SymbolicReferencePattern; the source is stored as written.
                if (child.Name == "ParameterBinding")
                {
                    // A ParameterBinding child accepts only the attributes parameter and source.
                    ValidateAttributes(child, ["parameter", "source"], diagnostics);
                    var parameter = ReadRequiredString(child, "parameter", diagnostics);
                    var source = ReadRequiredString(child, "source", diagnostics);
                    // If either required value is missing, the entry is skipped without a further
                    // diagnostic here.
                    if (parameter is not null && source is not null)
                    {
                        // A name that fails the pattern is reported at its attribute, so the
                        // diagnostic points at parameter rather than the whole child.
                        if (!SymbolicReferencePattern.IsMatch(parameter))
                        {
                            diagnostics.Add(CreateDiagnostic("METAML036", DiagnosticSeverity.Error, $"Bound parameter '{parameter}' is not a valid symbolic name.", child.Attribute("parameter")));
                        }
                        else if (!component.ParameterBindings.TryAdd(parameter, source))
                        {
                            // TryAdd fails on a repeated parameter name. The first binding for
                            // that name stays in place and each repeat is reported.
                            diagnostics.Add(CreateDiagnostic("METAML037", DiagnosticSeverity.Error, $"Parameter binding '{parameter}' is duplicated.", child));
                        }
                    }
                    // This continue keeps a ParameterBinding child from being flagged by the
                    // Override check that follows.
                    continue;
                }

                // ParameterBinding and Override are the only other child names accepted here. Each
                // unknown child gets its own METAML011.
                if (child.Name != "Override")
                {
                    diagnostics.Add(CreateDiagnostic("METAML011", DiagnosticSeverity.Error, $"Element <{child.Name.LocalName}> is not allowed inside <ComponentInstance>.", child));
                    continue;
                }

                // An Override sets a parameter to a literal value. It follows the same pattern
                // check and duplicate check as ParameterBinding, but uses its own codes METAML012
                // and METAML013.
                ValidateAttributes(child, ["parameter", "value"], diagnostics);
                var parameterName = ReadRequiredString(child, "parameter", diagnostics);
                var value = ReadRequiredString(child, "value", diagnostics);
                // As with bindings, a missing parameter or value leaves the override out, and
                // nothing further is reported here.
                if (parameterName is not null && value is not null)
                {
                    // The value itself is not checked against any pattern; only the parameter name
                    // is.
                    if (!SymbolicReferencePattern.IsMatch(parameterName))
                    {
                        diagnostics.Add(CreateDiagnostic("METAML012", DiagnosticSeverity.Error, $"Override parameter '{parameterName}' is not a valid symbolic name.", child.Attribute("parameter")));
                    }
                    else if (!component.Overrides.TryAdd(parameterName, value))
                    {
                        diagnostics.Add(CreateDiagnostic("METAML013", DiagnosticSeverity.Error, $"Override parameter '{parameterName}' is duplicated.", child));
                    }
                }
            }

            // Several CommandMappings blocks are allowed, and their maps are merged into one
            // CommandMappings collection on the node. A command that is repeated across two blocks
            // counts as a duplicate.
            foreach (var mappings in element.Elements("CommandMappings"))
            {
                // The empty list means a CommandMappings container accepts no attributes of its
                // own.
                ValidateAttributes(mappings, [], diagnostics);
                // Only CommandMap children are accepted. Any other child is reported with
                // METAML041, and the remaining children are still processed.
                foreach (var map in mappings.Elements())
                {
                    if (map.Name != "CommandMap")
                    {
                        diagnostics.Add(CreateDiagnostic("METAML041", DiagnosticSeverity.Error, $"Element <{map.Name.LocalName}> is not supported inside <CommandMappings>.", map));
                        continue;
                    }

                    // The command attribute is the key of the mapping. The id and name attributes
                    // are optional.
                    ValidateAttributes(map, ["command", "id", "name"], diagnostics);
                    var command = ReadRequiredString(map, "command", diagnostics);
                    // A map without a command is dropped entirely, together with its action
                    // children, which are not parsed in that case.
                    if (command is null)
                    {
                        continue;
                    }

                    // A missing id is derived from the command. For example, command "start" gives
                    // the id "command_start". A missing name becomes empty.
                    var mapping = new ComponentCommandMappingDefinition
                    {
                        Id = ReadOptionalString(map, "id") ?? "command_" + command,
                        Name = ReadOptionalString(map, "name") ?? string.Empty
                    };
                    // Actions are parsed before the duplicate check. A repeated command therefore
                    // still has its actions parsed, and any problems in them reported, even though
                    // that mapping is then discarded.
                    ParseActionChildren(map, mapping.Actions, diagnostics);
                    // The key is the command string, so two maps with the same command collide
                    // even when their ids differ.
                    if (!component.CommandMappings.TryAdd(command, mapping))
                    {
                        diagnostics.Add(CreateDiagnostic("METAML042", DiagnosticSeverity.Error, $"Command mapping '{command}' is duplicated.", map));
                    }
                }
            }
        }
        else if (element.Elements().Any(child => child.Name != "DynamicBindings" && child.Name != "Events"))
        {
            // Only the first offending child is reported, so an element with three stray children
            // yields a single METAML011. CommandMappings counts as offending on any kind other
            // than ComponentInstance.
            diagnostics.Add(CreateDiagnostic("METAML011", DiagnosticSeverity.Error, $"Element <{element.Name.LocalName}> cannot contain child elements.", element.Elements().First(child => child.Name != "DynamicBindings" && child.Name != "Events")));
        }

        // Geometry is assigned only after all child and reference checks. The null check earlier
        // ensures x, y, width and height all hold values here.
        node.X = x.Value;
        node.Y = y.Value;
        node.Width = width.Value;
        node.Height = height.Value;
        node.ZIndex = zIndex;
        node.Visible = visible;
        node.Locked = locked;
        // layerId is read directly and falls back to "default" when absent.
        node.LayerId = ReadOptionalString(element, "layerId") ?? "default";
        // ApplyCommon runs last and receives the fully built node, with its geometry, z-order,
        // visibility, lock state and layer already set.
        ApplyCommon(element, node, diagnostics);
        // The node is returned even if diagnostics gained errors after the null check above.
        // Callers must inspect diagnostics to tell a clean parse from a partial one.
        return node;
    }
}
