/*
 * Turns one scene node into an XElement named after the node's Kind, in three stages. First it
 * writes a fixed block of common attributes, then optional common attributes, bindings and event
 * handlers. Last it adds attributes and child elements for the node's concrete type, chosen by a
 * chain of type tests. Numeric values go through FormatNumber. Several node types hand their
 * type-specific output to dedicated Add…Attributes helpers, and component command mappings reuse
 * SerializeAction. A node whose type matches no branch makes serialization fail with
 * NotSupportedException.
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
    /// Builds the element for a single node and returns it. Nothing is written to shared state, so
    /// callers can serialize nodes in any order. Any child content comes from the node itself:
    /// bindings and handlers for every node, and Override, ParameterBinding and CommandMappings
    /// elements for component instances.
    /// </summary>
    private static XElement SerializeNode(SceneNode node)
    {
        // These attributes are written for every node whatever their values, so a reader can
        // expect them all to be present. XAttribute rejects a null value, so each string property
        // used here must be non-null. Booleans come out as "true"/"false", and enums and integers
        // are written through their string form without FormatNumber.
        var element = new XElement(node.Kind,
            new XAttribute("id", node.Id),
            new XAttribute("x", FormatNumber(node.X)),
            new XAttribute("y", FormatNumber(node.Y)),
            new XAttribute("width", FormatNumber(node.Width)),
            new XAttribute("height", FormatNumber(node.Height)),
            new XAttribute("zIndex", node.ZIndex),
            new XAttribute("visible", node.Visible),
            new XAttribute("locked", node.Locked),
            new XAttribute("layerId", node.LayerId),
            new XAttribute("rotation", FormatNumber(node.Rotation)),
            new XAttribute("scaleX", FormatNumber(node.ScaleX)),
            new XAttribute("scaleY", FormatNumber(node.ScaleY)),
            new XAttribute("opacity", FormatNumber(node.Opacity)),
            new XAttribute("fill", node.Fill),
            new XAttribute("fillEnabled", node.FillEnabled),
            new XAttribute("fillOpacity", FormatNumber(node.FillOpacity)),
            new XAttribute("stroke", node.Stroke),
            new XAttribute("strokeEnabled", node.StrokeEnabled),
            new XAttribute("strokeOpacity", FormatNumber(node.StrokeOpacity)),
            new XAttribute("strokeWidth", FormatNumber(node.StrokeWidth)),
            new XAttribute("lineStyle", node.LineStyle),
            new XAttribute("cornerRadius", FormatNumber(node.CornerRadius)),
            new XAttribute("fontFamily", node.FontFamily),
            new XAttribute("fontSize", FormatNumber(node.FontSize)),
            new XAttribute("fontBold", node.FontBold),
            new XAttribute("fontItalic", node.FontItalic),
            new XAttribute("textUnderline", node.TextUnderline),
            new XAttribute("horizontalTextAlignment", node.HorizontalTextAlignment),
            new XAttribute("verticalTextAlignment", node.VerticalTextAlignment),
            new XAttribute("textColor", node.TextColor),
            new XAttribute("textOpacity", FormatNumber(node.TextOpacity)),
            new XAttribute("enabled", node.Enabled),
            new XAttribute("blink", node.Blink),
            new XAttribute("blinkScope", node.BlinkScope),
            new XAttribute("blinkColor", node.BlinkColor),
            new XAttribute("blinkDurationMs", node.BlinkDurationMs),
            new XAttribute("disabledOpacity", FormatNumber(node.DisabledOpacity)),
            new XAttribute("shadowSize", FormatNumber(node.ShadowSize)),
            new XAttribute("shadowColor", node.ShadowColor),
            new XAttribute("cursor", node.Cursor),
            new XAttribute("tabIndex", node.TabIndex),
            new XAttribute("isTabStop", node.IsTabStop),
            new XAttribute("showFocusOutline", node.ShowFocusOutline));
        // The optional common attributes come after the fixed block, so they always follow it in
        // the element's attribute order.
        AddOptional(element, "name", node.Name);
        AddOptional(element, "description", node.Description);
        AddOptional(element, "comment", node.Comment);
        AddOptional(element, "tags", node.Tags);
        AddOptional(element, "groupId", node.GroupId);
        // SemanticRole is written only when it differs from None. A document without the attribute
        // therefore stands for None.
        if (node.SemanticRole != NodeSemanticRole.None) { element.Add(new XAttribute("semanticRole", node.SemanticRole)); }
        AddOptional(element, "fillBinding", node.FillBinding);
        AddOptional(element, "strokeBinding", node.StrokeBinding);
        AddOptional(element, "textColorBinding", node.TextColorBinding);
        AddOptional(element, "visibleBinding", node.VisibleBinding);
        AddOptional(element, "enabledBinding", node.EnabledBinding);
        AddOptional(element, "blinkBinding", node.BlinkBinding);
        AddOptional(element, "strokeDash", node.StrokeDash);
        AddOptional(element, "toolTip", node.ToolTip);
        // Property bindings and event handlers are added before the type-specific branch. That way
        // Rectangle and Circle nodes, which return early below, still carry them.
        SerializePropertyBindings(element, node.PropertyBindings);
        SerializeEventHandlers(element, node.EventHandlers);
        // Rectangles and circles have nothing beyond the common data. Returning here keeps them
        // from reaching the final else, which would throw.
        if (node is RectangleNode || node is CircleNode)
        {
            return element;
        }
        // The first matching type test wins. If one of these node types derived from another, it
        // would have to be tested before its base type, or it would lose its specific attributes.
        if (node is GaugeNode gauge)
        {
            AddOptional(element, "binding", gauge.Binding);
            element.Add(new XAttribute("unit", gauge.Unit), new XAttribute("minimum", FormatNumber(gauge.Minimum)), new XAttribute("maximum", FormatNumber(gauge.Maximum)));
        }
        else if (node is LampNode lamp)
        {
            AddOptional(element, "binding", lamp.Binding);
            element.Add(new XAttribute("text", lamp.Text));
        }
        else if (node is ButtonNode button)
        {
            // A button always writes text, command and action. Target is written only when
            // ActionTarget holds non-whitespace text, so an empty or blank target leaves the
            // attribute out entirely.
            element.Add(new XAttribute("text", button.Text), new XAttribute("command", button.Command), new XAttribute("action", button.ActionType));
            AddOptional(element, "binding", button.Binding);
            if (!string.IsNullOrWhiteSpace(button.ActionTarget)) { element.Add(new XAttribute("target", button.ActionTarget)); }
            AddOptional(element, "normalImage", button.NormalImageAssetId);
            AddOptional(element, "pressedImage", button.PressedImageAssetId);
            AddOptional(element, "disabledImage", button.DisabledImageAssetId);
            // States is written unconditionally, while the matching stateImages attribute on the
            // next line goes through AddOptional.
            element.Add(new XAttribute("states", button.States));
            AddOptional(element, "stateImages", button.StateImages);
            AddOptional(element, "noDataImage", button.NoDataImageAssetId);
            element.Add(new XAttribute("imageStretch", button.ImageStretch));
        }
        else if (node is TextNode text)
        {
            element.Add(new XAttribute("text", text.Text));
            if (!string.IsNullOrWhiteSpace(text.Binding)) { element.Add(new XAttribute("binding", text.Binding)); }
            AddOptional(element, "valueFormat", text.ValueFormat);
            AddOptional(element, "unit", text.Unit);
            // borderEnabled is taken from the common StrokeEnabled property, so text nodes carry
            // the same value under both strokeEnabled and borderEnabled.
            element.Add(new XAttribute("emptyText", text.EmptyText), new XAttribute("badQualityText", text.BadQualityText), new XAttribute("borderEnabled", node.StrokeEnabled), new XAttribute("textOverflow", text.TextOverflow), new XAttribute("marqueeSpeed", FormatNumber(text.MarqueeSpeed)), new XAttribute("marqueeDelay", FormatNumber(text.MarqueeDelay)), new XAttribute("marqueeDirection", text.MarqueeDirection));
        }
        else if (node is DiscreteIndicatorNode indicator)
        {
            // Unlike gauges and lamps, a discrete indicator always writes its binding, together
            // with all on, off and no-data texts and colors. Each of these values must therefore
            // be non-null.
            element.Add(new XAttribute("binding", indicator.Binding), new XAttribute("onText", indicator.OnText), new XAttribute("offText", indicator.OffText), new XAttribute("noDataText", indicator.NoDataText), new XAttribute("onColor", indicator.OnColor), new XAttribute("offColor", indicator.OffColor), new XAttribute("noDataColor", indicator.NoDataColor), new XAttribute("inverted", indicator.Inverted));
            AddOptional(element, "onImage", indicator.OnImageAssetId);
            AddOptional(element, "offImage", indicator.OffImageAssetId);
            AddOptional(element, "noDataImage", indicator.NoDataImageAssetId);
            element.Add(new XAttribute("imageStretch", indicator.ImageStretch));
        }
        else if (node is MultiStateIndicatorNode stateIndicator)
        {
            // Binding, states and the no-data text and color are mandatory here. State images and
            // the no-data image are written only through AddOptional.
            element.Add(new XAttribute("binding", stateIndicator.Binding), new XAttribute("states", stateIndicator.States), new XAttribute("noDataText", stateIndicator.NoDataText), new XAttribute("noDataColor", stateIndicator.NoDataColor));
            AddOptional(element, "stateImages", stateIndicator.StateImages);
            AddOptional(element, "noDataImage", stateIndicator.NoDataImageAssetId);
            element.Add(new XAttribute("imageStretch", stateIndicator.ImageStretch));
        }
        else if (node is ImageNode image)
        {
            element.Add(new XAttribute("asset", image.AssetId), new XAttribute("stretch", image.Stretch));
        }
        else if (node is ComponentInstanceNode component)
        {
            // The definition id is always written. The version and context are added only when
            // they are not blank.
            element.Add(new XAttribute("definition", component.DefinitionId));
            if (!string.IsNullOrWhiteSpace(component.DefinitionVersion)) { element.Add(new XAttribute("definitionVersion", component.DefinitionVersion)); }
            if (!string.IsNullOrWhiteSpace(component.Context)) { element.Add(new XAttribute("context", component.Context)); }
            // Overrides are sorted by key with ordinal comparison, so the XML order does not
            // depend on how the dictionary enumerates. For example, keys "b", "A" and "a" come out
            // as "A", "a", "b", because ordinal order puts uppercase letters before lowercase.
            foreach (var item in component.Overrides.OrderBy(item => item.Key, StringComparer.Ordinal)) { element.Add(new XElement("Override", new XAttribute("parameter", item.Key), new XAttribute("value", item.Value))); }
            // Parameter bindings use the same ordinal key order and become ParameterBinding
            // children of the node element.
            foreach (var item in component.ParameterBindings.OrderBy(item => item.Key, StringComparer.Ordinal)) { element.Add(new XElement("ParameterBinding", new XAttribute("parameter", item.Key), new XAttribute("source", item.Value))); }
            var commandMappings = new List<XElement>();
            foreach (var item in component.CommandMappings.OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                // XElement ignores null content, so the name attribute simply does not appear when
                // the mapping's Name is null or whitespace.
                var mapping = new XElement("CommandMap", new XAttribute("command", item.Key), new XAttribute("id", item.Value.Id), string.IsNullOrWhiteSpace(item.Value.Name) ? null : new XAttribute("name", item.Value.Name));
                // Actions keep their stored order inside each mapping. Only the mappings
                // themselves are sorted by command key.
                foreach (var action in item.Value.Actions)
                    mapping.Add(SerializeAction(action));
                commandMappings.Add(mapping);
            }
            // The CommandMappings wrapper is added only when at least one mapping exists. A
            // component with no mappings therefore has no such child, rather than an empty one.
            if (commandMappings.Count > 0)
                element.Add(new XElement("CommandMappings", commandMappings));
        }
        else if (node is NavigationMenuNode menu)
        {
            // Only menuId is optional for a menu. Every layout flag, spacing value and color after
            // it is always written.
            AddOptional(element, "menuId", menu.MenuId);
            element.Add(new XAttribute("orientation", menu.Orientation), new XAttribute("presentation", menu.Presentation), new XAttribute("submenuMode", menu.SubmenuMode), new XAttribute("showIcons", menu.ShowIcons), new XAttribute("showBadges", menu.ShowBadges), new XAttribute("showSearch", menu.ShowSearch), new XAttribute("showBackButton", menu.ShowBackButton), new XAttribute("showForwardButton", menu.ShowForwardButton), new XAttribute("showBreadcrumbs", menu.ShowBreadcrumbs), new XAttribute("initiallyCollapsed", menu.InitiallyCollapsed), new XAttribute("closeOnNavigate", menu.CloseOnNavigate), new XAttribute("itemSpacing", FormatNumber(menu.ItemSpacing)), new XAttribute("indent", FormatNumber(menu.Indent)), new XAttribute("itemColor", menu.ItemColor), new XAttribute("hoverColor", menu.HoverColor), new XAttribute("activeColor", menu.ActiveColor), new XAttribute("borderColor", menu.BorderColor), new XAttribute("borderWidth", FormatNumber(menu.BorderWidth)));
        }
        else if (node is VectorGraphicNode polyline)
        {
            // Points and every view-box, arc, arrow and endpoint value are always written.
            // PathData is passed as null when blank, and XElement then skips it.
            element.Add(new XAttribute("points", polyline.Points),
                string.IsNullOrWhiteSpace(polyline.PathData) ? null : new XAttribute("pathData", polyline.PathData),
                new XAttribute("pathViewBoxX", FormatNumber(polyline.PathViewBoxX)),
                new XAttribute("pathViewBoxY", FormatNumber(polyline.PathViewBoxY)),
                new XAttribute("pathViewBoxWidth", FormatNumber(polyline.PathViewBoxWidth)),
                new XAttribute("pathViewBoxHeight", FormatNumber(polyline.PathViewBoxHeight)),
                new XAttribute("arcStartAngle", FormatNumber(polyline.ArcStartAngle)),
                new XAttribute("arcEndAngle", FormatNumber(polyline.ArcEndAngle)),
                new XAttribute("closed", polyline.Closed),
                new XAttribute("smooth", polyline.Smooth),
                new XAttribute("lineCap", polyline.LineCap),
                new XAttribute("lineJoin", polyline.LineJoin),
                new XAttribute("armThickness", FormatNumber(polyline.ArmThickness)),
                new XAttribute("arrowHeadLength", FormatNumber(polyline.ArrowHeadLength)),
                new XAttribute("arrowHeadWidth", FormatNumber(polyline.ArrowHeadWidth)),
                new XAttribute("arrowAtStart", polyline.ArrowAtStart),
                new XAttribute("arrowAtEnd", polyline.ArrowAtEnd),
                new XAttribute("startEndpointShape", polyline.StartEndpointShape),
                new XAttribute("endEndpointShape", polyline.EndEndpointShape),
                new XAttribute("startEndpointSize", FormatNumber(polyline.StartEndpointSize)),
                new XAttribute("endEndpointSize", FormatNumber(polyline.EndEndpointSize)),
                new XAttribute("startEndpointDirection", polyline.StartEndpointDirection),
                new XAttribute("endEndpointDirection", polyline.EndEndpointDirection));
        }
        else if (node is InputNode inputNode)
        {
            // Input, choice, temporal, slider, range slider, progress and needle gauge nodes each
            // delegate their type-specific output to a dedicated helper. The element is passed in
            // so the helper can add to it.
            AddInputAttributes(element, inputNode);
        }
        else if (node is ChoiceNode choiceNode)
        {
            AddChoiceAttributes(element, choiceNode);
        }
        else if (node is TemporalNode temporalNode)
        {
            AddTemporalAttributes(element, temporalNode);
        }
        else if (node is SliderNode sliderNode)
        {
            AddSliderAttributes(element, sliderNode);
        }
        else if (node is RangeSliderNode rangeSliderNode)
        {
            AddRangeSliderAttributes(element, rangeSliderNode);
        }
        else if (node is ProgressNode progressNode)
        {
            AddProgressAttributes(element, progressNode);
        }
        else if (node is NeedleGaugeNode needleGaugeNode)
        {
            AddNeedleGaugeAttributes(element, needleGaugeNode);
        }
        else if (node is ColorPickerNode colorPickerNode)
        {
            // Every color picker attribute is written unconditionally, including binding and
            // command, so all of these string values must be non-null.
            element.Add(new XAttribute("binding", colorPickerNode.Binding),
                new XAttribute("command", colorPickerNode.Command),
                new XAttribute("valueFormat", colorPickerNode.ValueFormat),
                new XAttribute("allowAlpha", colorPickerNode.AllowAlpha),
                new XAttribute("palette", colorPickerNode.Palette),
                new XAttribute("showCode", colorPickerNode.ShowCode),
                new XAttribute("confirmWrite", colorPickerNode.ConfirmWrite));
        }
        else if (node is EventIndicatorNode eventIndicatorNode)
        {
            // The event indicator writes ActionTarget as "target" even when it is blank. This
            // differs from buttons, which omit a blank target.
            element.Add(new XAttribute("source", eventIndicatorNode.Source),
                new XAttribute("filter", eventIndicatorNode.Filter),
                new XAttribute("journalId", eventIndicatorNode.JournalId),
                new XAttribute("objectFilter", eventIndicatorNode.ObjectFilter),
                new XAttribute("refreshIntervalMs", eventIndicatorNode.RefreshIntervalMs),
                new XAttribute("conditions", eventIndicatorNode.Conditions),
                new XAttribute("showCount", eventIndicatorNode.ShowCount),
                new XAttribute("blinkOnNew", eventIndicatorNode.BlinkOnNew),
                new XAttribute("normalColor", eventIndicatorNode.NormalColor),
                new XAttribute("warningColor", eventIndicatorNode.WarningColor),
                new XAttribute("alarmColor", eventIndicatorNode.AlarmColor),
                new XAttribute("clickAction", eventIndicatorNode.ClickAction),
                new XAttribute("target", eventIndicatorNode.ActionTarget));
        }
        else
        {
            // Any node type without a branch ends up here, with the runtime type name in the
            // message. A new SceneNode subtype needs its own branch, or an addition to the
            // early-return test, before it can be saved.
            throw new NotSupportedException("Scene node type '" + node.GetType().Name + "' is not supported.");
        }
        return element;
    }

    /// <summary>
    /// Builds a new array that holds CommonNodeAttributes first and then the given type-specific
    /// names, in the order passed. Calling it with no arguments yields just a copy of the common
    /// names.
    /// </summary>
    private static string[] Attributes(params string[] specific) => CommonNodeAttributes.Concat(specific).ToArray();
}
