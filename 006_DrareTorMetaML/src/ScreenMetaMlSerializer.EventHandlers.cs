/*
 * Converts parts of a screen model to and from MetaML XML: popup options, screen parameters, event
 * handlers with their groups and actions, and the attributes shared by every scene node. The parse
 * methods read the child elements of a given owner element into collections the caller supplies.
 * They report unexpected elements and attributes as diagnostics and keep going rather than
 * stopping. The serialize methods build the matching XElements and leave out a wrapping section
 * when it would be empty. ApplyCommon maps shared attributes onto a SceneNode and then applies
 * legacy conversions for opacity and line style.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

public sealed partial class ScreenMetaMlSerializer
{
               /// <summary>
               /// Writes a PopupOptions element only for Popup and Dialog screens; other screen
               /// kinds get nothing. The title, InitialX/InitialY and MaxWidth/MaxHeight are
               /// written only when they have a value, while the flags, position, minimum size and
               /// overlay settings are always written. Numeric values go through FormatNumber.
               /// </summary>
               private static void SerializePopupOptions(XElement owner, ScreenDefinition screen)
                {
                    if (screen.Kind != ScreenKind.Popup && screen.Kind != ScreenKind.Dialog)
                    {
                        return;
                    }

                    PopupScreenOptions popupOptions = screen.PopupOptions;
                    // Entries that evaluate to null are ignored when added to an XElement, so each
                    // conditional below either adds its attribute or adds nothing at all.
                    owner.Add(new XElement("PopupOptions",
                        string.IsNullOrWhiteSpace(popupOptions.Title) ? null : new XAttribute("title", popupOptions.Title),
                        new XAttribute("modal", popupOptions.Modal),
                        new XAttribute("draggable", popupOptions.Draggable),
                        new XAttribute("resizable", popupOptions.Resizable),
                        new XAttribute("showCloseButton", popupOptions.ShowCloseButton),
                        new XAttribute("closeOnEscape", popupOptions.CloseOnEscape),
                        new XAttribute("closeOnOutsideClick", popupOptions.CloseOnOutsideClick),
                        new XAttribute("closeOnNavigate", popupOptions.CloseOnNavigate),
                        new XAttribute("allowMultipleInstances", popupOptions.AllowMultipleInstances),
                        new XAttribute("position", popupOptions.Position),
                        popupOptions.InitialX is { } initialX ? new XAttribute("initialX", FormatNumber(initialX)) : null,
                        popupOptions.InitialY is { } initialY ? new XAttribute("initialY", FormatNumber(initialY)) : null,
                        new XAttribute("minWidth", FormatNumber(popupOptions.MinWidth)),
                        new XAttribute("minHeight", FormatNumber(popupOptions.MinHeight)),
                        popupOptions.MaxWidth is { } maxWidth ? new XAttribute("maxWidth", FormatNumber(maxWidth)) : null,
                        popupOptions.MaxHeight is { } maxHeight ? new XAttribute("maxHeight", FormatNumber(maxHeight)) : null,
                        new XAttribute("overlayColor", popupOptions.OverlayColor),
                        new XAttribute("overlayOpacity", FormatNumber(popupOptions.OverlayOpacity))));
                }

                /// <summary>
                /// Reads the single Parameters section of a screen into the caller's list, with one
                /// ScreenParameterDefinition per valid Parameter child; any diagnostics are added
                /// to the shared diagnostics collection.
                /// </summary>
                private static void ParseScreenParameters(
                    XElement owner,
                    ICollection<ScreenParameterDefinition> parameters,
                    ICollection<MetaMlDiagnostic> diagnostics)
                {
                    XElement[] parameterSections = owner.Elements("Parameters").ToArray();
                    // Only one diagnostic is raised, located at the second section, however many
                    // extra sections there are; the extra sections are not parsed, but the first
                    // one still is.
                    if (parameterSections.Length > 1)
                    {
                        diagnostics.Add(CreateDiagnostic("METAML038", DiagnosticSeverity.Error, "A screen can contain at most one <Parameters> element.", parameterSections[1]));
                    }

                    if (parameterSections.Length == 0)
                    {
                        return;
                    }

                    // Passes an empty allowed list, so the Parameters element itself takes no
                    // attributes.
                    ValidateAttributes(parameterSections[0], Array.Empty<string>(), diagnostics);
                    foreach (XElement parameterElement in parameterSections[0].Elements())
                    {
                        // Comparing an XName to a string matches only an element with no
                        // namespace, so a Parameter element in a namespace is reported here as
                        // unsupported.
                        if (parameterElement.Name != "Parameter")
                        {
                            diagnostics.Add(CreateDiagnostic("METAML039", DiagnosticSeverity.Error, $"Element <{parameterElement.Name.LocalName}> is not supported inside <Parameters>.", parameterElement));
                            continue;
                        }

                        ValidateAttributes(parameterElement,
                            ["id", "name", "description", "type", "direction", "default", "required"],
                            diagnostics);
                        string? id = ReadRequiredString(parameterElement, "id", diagnostics);
                        string? name = ReadRequiredString(parameterElement, "name", diagnostics);
                        // When either required read returns null, the whole parameter is skipped
                        // and its other attributes are not read. Missing optional values default
                        // as follows: type String, direction Input, required false, and empty
                        // strings for description and default.
                        if (id is not null && name is not null)
                        {
                            parameters.Add(new ScreenParameterDefinition
                            {
                                Id = id,
                                Name = name,
                                Description = ReadOptionalString(parameterElement, "description") ?? string.Empty,
                                DataType = ReadEnum(parameterElement, "type", HmiVariableType.String, diagnostics),
                                Direction = ReadEnum(parameterElement, "direction", ScreenParameterDirection.Input, diagnostics),
                                DefaultValue = ReadOptionalString(parameterElement, "default") ?? string.Empty,
                                IsRequired = ReadOptionalBool(parameterElement, "required", diagnostics) ?? false
                            });
                        }
                    }
                }

                /// <summary>
                /// Writes the inverse of ParseScreenParameters. A description that is blank or only
                /// whitespace is left out, but a default value is left out only when it is null or
                /// empty, so a default made of spaces is kept. The required flag is always written.
                /// </summary>
                private static void SerializeScreenParameters(
                    XElement owner,
                    IEnumerable<ScreenParameterDefinition> parameters)
                {
                    // The elements are built into an array first so that the count can be checked;
                    // no empty Parameters element is emitted when the list has no entries.
                    XElement[] parameterElements = parameters.Select(parameter => new XElement("Parameter",
                        new XAttribute("id", parameter.Id),
                        new XAttribute("name", parameter.Name),
                        string.IsNullOrWhiteSpace(parameter.Description) ? null : new XAttribute("description", parameter.Description),
                        new XAttribute("type", parameter.DataType),
                        new XAttribute("direction", parameter.Direction),
                        string.IsNullOrEmpty(parameter.DefaultValue) ? null : new XAttribute("default", parameter.DefaultValue),
                        new XAttribute("required", parameter.IsRequired)))
                        .ToArray();
                    if (parameterElements.Length > 0)
                    {
                        owner.Add(new XElement("Parameters", parameterElements));
                    }
                }

                /// <summary>
                /// Parses the Events &gt; Event &gt; Group &gt; Action hierarchy into handler
                /// definitions. At each level, a child with the wrong name raises a diagnostic of
                /// its own and is skipped, while its valid siblings are still parsed. As with
                /// Parameters, only the first Events section is read.
                /// </summary>
                private static void ParseEventHandlers(
                    XElement owner,
                    ICollection<HmiEventHandlerDefinition> handlers,
                    ICollection<MetaMlDiagnostic> diagnostics)
                {
                    XElement[] eventSections = owner.Elements("Events").ToArray();
                    if (eventSections.Length > 1)
                    {
                        diagnostics.Add(CreateDiagnostic("METAML030", DiagnosticSeverity.Error, "An object can contain at most one <Events> element.", eventSections[1]));
                    }

                    if (eventSections.Length == 0)
                    {
                        return;
                    }

                    ValidateAttributes(eventSections[0], Array.Empty<string>(), diagnostics);
                    foreach (XElement eventElement in eventSections[0].Elements())
                    {
                        if (eventElement.Name != "Event")
                        {
                            diagnostics.Add(CreateDiagnostic("METAML031", DiagnosticSeverity.Error, $"Element <{eventElement.Name.LocalName}> is not supported inside <Events>.", eventElement));
                            continue;
                        }

                        ValidateAttributes(eventElement, ["type", "enabled"], diagnostics);
                        // A missing type becomes Click and a missing enabled becomes true. The
                        // handler is added even when it ends up with no groups.
                        HmiEventHandlerDefinition handler = new()
                        {
                            EventType = ReadEnum(eventElement, "type", HmiEventType.Click, diagnostics),
                            Enabled = ReadOptionalBool(eventElement, "enabled", diagnostics) ?? true
                        };

                        foreach (XElement groupElement in eventElement.Elements())
                        {
                            if (groupElement.Name != "Group")
                            {
                                diagnostics.Add(CreateDiagnostic("METAML032", DiagnosticSeverity.Error, $"Element <{groupElement.Name.LocalName}> is not supported inside <Event>.", groupElement));
                                continue;
                            }

                            ValidateAttributes(groupElement, ["id", "name", "enabled"], diagnostics);
                            // A group without an id is numbered from the count of groups already
                            // added to this handler. For example, if two Group elements came
                            // before it, it becomes "group_3". Skipped non-Group elements do not
                            // advance the number, because they are never added.
                            HmiActionGroupDefinition group = new()
                            {
                                Id = ReadOptionalString(groupElement, "id") ?? $"group_{handler.Groups.Count + 1}",
                                Name = ReadOptionalString(groupElement, "name") ?? string.Empty,
                                Enabled = ReadOptionalBool(groupElement, "enabled", diagnostics) ?? true
                            };

                            foreach (XElement actionElement in groupElement.Elements())
                            {
                                if (actionElement.Name != "Action")
                                {
                                    diagnostics.Add(CreateDiagnostic("METAML033", DiagnosticSeverity.Error, $"Element <{actionElement.Name.LocalName}> is not supported inside <Group>.", actionElement));
                                    continue;
                                }

                                group.Actions.Add(ParseAction(actionElement, diagnostics));
                            }

                            handler.Groups.Add(group);
                        }

                        handlers.Add(handler);
                    }
                }

                /// <summary>
                /// Parses the direct Action children of any owner element into a flat list. The
                /// diagnostic names the actual owner element, and it reuses code METAML040, which
                /// ParseAction also raises for a bad child of an Action.
                /// </summary>
                private static void ParseActionChildren(
                    XElement owner,
                    ICollection<HmiActionDefinition> actions,
                    ICollection<MetaMlDiagnostic> diagnostics)
                {
                    foreach (XElement actionElement in owner.Elements())
                    {
                        if (actionElement.Name != "Action")
                        {
                            diagnostics.Add(CreateDiagnostic("METAML040", DiagnosticSeverity.Error, $"Element <{actionElement.Name.LocalName}> is not supported inside <{owner.Name.LocalName}>.", actionElement));
                            continue;
                        }

                        actions.Add(ParseAction(actionElement, diagnostics));
                    }
                }

                /// <summary>
                /// Builds one action from its attributes and Argument children. Shared by
                /// ParseEventHandlers and ParseActionChildren, so both places accept the same
                /// attribute set and apply the same defaults.
                /// </summary>
                private static HmiActionDefinition ParseAction(
                    XElement actionElement,
                    ICollection<MetaMlDiagnostic> diagnostics)
                {
                    ValidateAttributes(actionElement,
                        ["id", "type", "target", "value", "source", "durationMs", "condition", "enabled"],
                        diagnostics);
                    // Defaults for missing attributes: id "action", type SetValue, durationMs 500,
                    // enabled true, and empty strings for target, value, source and condition.
                    HmiActionDefinition action = new()
                    {
                        Id = ReadOptionalString(actionElement, "id") ?? "action",
                        ActionType = ReadEnum(actionElement, "type", HmiActionType.SetValue, diagnostics),
                        Target = ReadOptionalString(actionElement, "target") ?? string.Empty,
                        Value = ReadOptionalString(actionElement, "value") ?? string.Empty,
                        Source = ReadOptionalString(actionElement, "source") ?? string.Empty,
                        DurationMs = ReadOptionalInt(actionElement, "durationMs", diagnostics) ?? 500,
                        Condition = ReadOptionalString(actionElement, "condition") ?? string.Empty,
                        Enabled = ReadOptionalBool(actionElement, "enabled", diagnostics) ?? true
                    };

                    foreach (XElement argumentElement in actionElement.Elements())
                    {
                        if (argumentElement.Name != "Argument")
                        {
                            diagnostics.Add(CreateDiagnostic("METAML040", DiagnosticSeverity.Error, $"Element <{argumentElement.Name.LocalName}> is not supported inside <Action>.", argumentElement));
                            continue;
                        }

                        ValidateAttributes(argumentElement, ["name", "type", "value"], diagnostics);
                        string? name = ReadRequiredString(argumentElement, "name", diagnostics);
                        // An Argument without a readable name is dropped. Otherwise a missing type
                        // becomes String and a missing value becomes an empty string.
                        if (name is not null)
                        {
                            action.Arguments.Add(new HmiActionArgumentDefinition
                            {
                                Name = name,
                                Type = ReadEnum(argumentElement, "type", HmiActionArgumentType.String, diagnostics),
                                Value = ReadOptionalString(argumentElement, "value") ?? string.Empty
                            });
                        }
                    }

                    return action;
                }

                /// <summary>
                /// Writes handlers back as Events &gt; Event &gt; Group &gt; Action, keeping their
                /// order. An Event is written even when it has no groups, but the Events wrapper
                /// appears only when there is at least one handler. A group's id and enabled flag
                /// are always written, and its name only when it is not blank.
                /// </summary>
                private static void SerializeEventHandlers(XElement owner, IEnumerable<HmiEventHandlerDefinition> handlers)
                {
                    List<XElement> eventElements = [];
                    foreach (HmiEventHandlerDefinition handler in handlers)
                    {
                        XElement eventElement = new("Event",
                            new XAttribute("type", handler.EventType),
                            new XAttribute("enabled", handler.Enabled));
                        foreach (HmiActionGroupDefinition group in handler.Groups)
                        {
                            XElement groupElement = new("Group",
                                new XAttribute("id", group.Id),
                                string.IsNullOrWhiteSpace(group.Name) ? null : new XAttribute("name", group.Name),
                                new XAttribute("enabled", group.Enabled));
                            foreach (HmiActionDefinition action in group.Actions)
                            {
                                groupElement.Add(SerializeAction(action));
                            }

                            eventElement.Add(groupElement);
                        }

                        eventElements.Add(eventElement);
                    }

                    if (eventElements.Count > 0)
                    {
                        owner.Add(new XElement("Events", eventElements));
                    }
                }

                /// <summary>
                /// Target, value, source and condition are left out when blank, which ParseAction
                /// reads back as empty strings. The id, type, durationMs and enabled are always
                /// written. Each argument always gets name, type and value attributes, and a null
                /// value is written as an empty string.
                /// </summary>
                private static XElement SerializeAction(HmiActionDefinition action)
                {
                    return new XElement("Action",
                        new XAttribute("id", action.Id),
                        new XAttribute("type", action.ActionType),
                        string.IsNullOrWhiteSpace(action.Target) ? null : new XAttribute("target", action.Target),
                        string.IsNullOrWhiteSpace(action.Value) ? null : new XAttribute("value", action.Value),
                        string.IsNullOrWhiteSpace(action.Source) ? null : new XAttribute("source", action.Source),
                        new XAttribute("durationMs", action.DurationMs),
                        string.IsNullOrWhiteSpace(action.Condition) ? null : new XAttribute("condition", action.Condition),
                        new XAttribute("enabled", action.Enabled),
                        action.Arguments.Select(argument => new XElement("Argument",
                            new XAttribute("name", argument.Name),
                            new XAttribute("type", argument.Type),
                            new XAttribute("value", argument.Value ?? string.Empty))));
                }

                /// <summary>
                /// Copies the attributes shared by all scene nodes onto a node. Missing values fall
                /// back in one of two ways. Some use a fixed constant, such as rotation 0, scale 1
                /// or enabled true. Others keep the node's current value, such as Fill, Stroke,
                /// StrokeWidth, CornerRadius, font, TextColor, BlinkColor, BlinkDurationMs and
                /// DisabledOpacity, so whatever the node already holds survives. The order matters:
                /// later defaults read values set by earlier lines.
                /// </summary>
                private static void ApplyCommon(XElement element, SceneNode node, ICollection<MetaMlDiagnostic> diagnostics)
                {
                    node.Name = ReadOptionalString(element, "name") ?? string.Empty;
                    node.Description = ReadOptionalString(element, "description") ?? string.Empty;
                    node.Comment = ReadOptionalString(element, "comment") ?? string.Empty;
                    node.Tags = ReadOptionalString(element, "tags") ?? string.Empty;
                    node.GroupId = ReadOptionalString(element, "groupId") ?? string.Empty;
                    node.SemanticRole = ReadEnum(element, "semanticRole", NodeSemanticRole.None, diagnostics);
                    node.Rotation = ReadOptionalDouble(element, "rotation", diagnostics) ?? 0;
                    node.ScaleX = ReadOptionalDouble(element, "scaleX", diagnostics) ?? 1;
                    node.ScaleY = ReadOptionalDouble(element, "scaleY", diagnostics) ?? 1;
                    node.Opacity = ReadOptionalDouble(element, "opacity", diagnostics) ?? 1;
                    node.Fill = ReadOptionalString(element, "fill") ?? node.Fill;
                    // With no fillEnabled attribute, the flag is derived from the fill already
                    // chosen above. For example, fill="None" gives false, because the comparison
                    // ignores case.
                    node.FillEnabled = ReadOptionalBool(element, "fillEnabled", diagnostics)
                        ?? !node.Fill.Equals("none", StringComparison.OrdinalIgnoreCase);
                    node.FillOpacity = ReadOptionalDouble(element, "fillOpacity", diagnostics) ?? 1;
                    node.FillBinding = ReadOptionalString(element, "fillBinding") ?? string.Empty;
                    node.Stroke = ReadOptionalString(element, "stroke") ?? node.Stroke;
                    // With no strokeEnabled attribute, a TextNode falls back to its BorderEnabled
                    // value, and every other node is treated as stroked unless its stroke is
                    // "none" in any case.
                    node.StrokeEnabled = ReadOptionalBool(element, "strokeEnabled", diagnostics)
                        ?? (node is TextNode legacyText
                            ? legacyText.BorderEnabled
                            : !node.Stroke.Equals("none", StringComparison.OrdinalIgnoreCase));
                    node.StrokeOpacity = ReadOptionalDouble(element, "strokeOpacity", diagnostics) ?? 1;
                    node.StrokeBinding = ReadOptionalString(element, "strokeBinding") ?? string.Empty;
                    node.StrokeWidth = ReadOptionalDouble(element, "strokeWidth", diagnostics) ?? node.StrokeWidth;
                    node.StrokeDash = ReadOptionalString(element, "strokeDash") ?? string.Empty;
                    // An explicit lineStyle attribute wins. Otherwise the style is derived from
                    // StrokeDash, which is why StrokeDash has to be read first.
                    node.LineStyle = element.Attribute("lineStyle") is null
                        ? LegacyLineStyle(node.StrokeDash)
                        : ReadEnum(element, "lineStyle", NodeLineStyle.Solid, diagnostics);
                    node.CornerRadius = ReadOptionalDouble(element, "cornerRadius", diagnostics) ?? node.CornerRadius;
                    node.FontFamily = ReadOptionalString(element, "fontFamily") ?? node.FontFamily;
                    node.FontSize = ReadOptionalDouble(element, "fontSize", diagnostics) ?? node.FontSize;
                    node.FontBold = ReadOptionalBool(element, "fontBold", diagnostics) ?? false;
                    node.FontItalic = ReadOptionalBool(element, "fontItalic", diagnostics) ?? false;
                    node.TextUnderline = ReadOptionalBool(element, "textUnderline", diagnostics) ?? false;
                    node.HorizontalTextAlignment = ReadEnum(element, "horizontalTextAlignment", NodeHorizontalAlignment.Center, diagnostics);
                    node.VerticalTextAlignment = ReadEnum(element, "verticalTextAlignment", NodeVerticalAlignment.Center, diagnostics);
                    node.TextColor = ReadOptionalString(element, "textColor") ?? node.TextColor;
                    node.TextOpacity = ReadOptionalDouble(element, "textOpacity", diagnostics) ?? 1;
                    node.TextColorBinding = ReadOptionalString(element, "textColorBinding") ?? string.Empty;
                    node.ToolTip = ReadOptionalString(element, "toolTip") ?? string.Empty;
                    node.Enabled = ReadOptionalBool(element, "enabled", diagnostics) ?? true;
                    node.VisibleBinding = ReadOptionalString(element, "visibleBinding") ?? string.Empty;
                    node.EnabledBinding = ReadOptionalString(element, "enabledBinding") ?? string.Empty;
                    node.Blink = ReadOptionalBool(element, "blink", diagnostics) ?? false;
                    node.BlinkBinding = ReadOptionalString(element, "blinkBinding") ?? string.Empty;
                    node.BlinkScope = ReadEnum(element, "blinkScope", NodeBlinkScope.WholeElement, diagnostics);
                    node.BlinkColor = ReadOptionalString(element, "blinkColor") ?? node.BlinkColor;
                    node.BlinkDurationMs = ReadOptionalInt(element, "blinkDurationMs", diagnostics) ?? node.BlinkDurationMs;
                    node.DisabledOpacity = ReadOptionalDouble(element, "disabledOpacity", diagnostics) ?? node.DisabledOpacity;
                    node.ShadowSize = ReadOptionalDouble(element, "shadowSize", diagnostics) ?? 0;
                    node.ShadowColor = ReadOptionalString(element, "shadowColor") ?? "#000000";
                    node.Cursor = ReadEnum(element, "cursor", NodeCursor.Default, diagnostics);
                    node.TabIndex = ReadOptionalInt(element, "tabIndex", diagnostics) ?? 0;
                    node.IsTabStop = ReadOptionalBool(element, "isTabStop", diagnostics) ?? true;
                    node.ShowFocusOutline = ReadOptionalBool(element, "showFocusOutline", diagnostics) ?? false;

                    // Applies the legacy opacity conversion only when the element has no
                    // fillOpacity attribute. The conversion runs in two cases: the node is a kind
                    // whose opacity used to mean fill only, or its opacity is at or below 0.0001
                    // and it has a separate fill layer. For example, a rectangle with
                    // opacity="0.4" ends with FillOpacity 0.4 and Opacity 1, and a text node with
                    // opacity="0" ends with FillOpacity 0 and Opacity 1.
                    if (element.Attribute("fillOpacity") is null
                        && (LegacyOpacityWasFillOnly(node)
                            || node.Opacity <= 0.0001 && HasIndependentFillLayer(node)))
                    {
                        node.FillOpacity = node.Opacity;
                        node.Opacity = 1;
                    }

                    // Writes the resolved stroke flag back to BorderEnabled, so after parsing a
                    // TextNode's border and stroke flags are equal.
                    if (node is TextNode textNode)
                    {
                        textNode.BorderEnabled = node.StrokeEnabled;
                    }
                }

                /// <summary>
                /// True for rectangles, circles, Cross and Arrow vector graphics, and any closed
                /// vector graphic; false for every other node.
                /// </summary>
                private static bool LegacyOpacityWasFillOnly(SceneNode node)
                {
                    return node is RectangleNode or CircleNode
                        || node is VectorGraphicNode
                        {
                            GraphicKind:
                                VectorGraphicKind.Cross or
                                VectorGraphicKind.Arrow
                        }
                        || node is VectorGraphicNode { Closed: true };
                }

                /// <summary>
                /// False for images, component instances, and open Path or Polyline vector
                /// graphics; true for all other nodes, including a closed Path.
                /// </summary>
                private static bool HasIndependentFillLayer(SceneNode node)
                {
                    return node is not (ImageNode or ComponentInstanceNode)
                        && node is not VectorGraphicNode
                        {
                            GraphicKind:
                                VectorGraphicKind.Path or
                                VectorGraphicKind.Polyline,
                            Closed: false
                        };
                }

                /// <summary>
                /// Maps a dash pattern onto a line style for files that have no lineStyle
                /// attribute. The pattern is trimmed first, so an empty or whitespace-only pattern
                /// is Solid. Only the exact strings "1 1" and "2 2" are Dotted. Anything else is
                /// Dashed, including "4 2" and "1  1" written with two spaces.
                /// </summary>
                private static NodeLineStyle LegacyLineStyle(string strokeDash)
                {
                    return strokeDash.Trim() switch
                    {
                        "" => NodeLineStyle.Solid,
                        "1 1" or "2 2" => NodeLineStyle.Dotted,
                        _ => NodeLineStyle.Dashed
                    };
                }
}
