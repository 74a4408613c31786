/*
 * Helpers for the MetaML screen serializer that write node models out as XML attributes, read
 * attributes back as typed values, check attribute names and symbolic references, and round-trip
 * the EditorWorkspace element. The readers follow one pattern. A missing attribute gives null or
 * the fallback with no diagnostic. A present but malformed attribute adds an error diagnostic,
 * located by CreateDiagnostic, and still gives null or the fallback, so parsing goes on and
 * collects every problem. Doubles are written with FormatNumber's invariant round-trip format,
 * which ReadOptionalDouble parses back with the same culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

public sealed partial class ScreenMetaMlSerializer
{
    /// <summary>
    /// Attribute names shared by node elements, stored as bare local names. ValidateAttributes
    /// compares names ordinally, so the casing here must match the XML exactly.
    /// </summary>
    private static readonly string[] CommonNodeAttributes =
    [
        "id", "x", "y", "width", "height", "zIndex", "visible", "locked", "layerId", "name",
        "description", "comment", "tags", "groupId", "semanticRole", "rotation", "scaleX", "scaleY", "opacity",
        "fill", "fillEnabled", "fillOpacity", "fillBinding", "stroke", "strokeEnabled", "strokeOpacity",
        "strokeBinding", "strokeWidth", "strokeDash", "lineStyle", "cornerRadius", "fontFamily",
        "fontSize", "fontBold", "fontItalic", "textUnderline", "horizontalTextAlignment",
        "verticalTextAlignment", "textColor", "textOpacity", "textColorBinding", "toolTip",
        "enabled", "visibleBinding", "enabledBinding", "blink", "blinkBinding", "blinkScope",
        "shadowSize", "shadowColor",
        "cursor", "tabIndex", "isTabStop", "showFocusOutline",
        "blinkColor", "blinkDurationMs", "disabledOpacity"
    ];

    private static readonly Regex SymbolicReferencePattern = new(
        @"^(?:[A-Za-z_][A-Za-z0-9_-]*(\.[A-Za-z_][A-Za-z0-9_-]*)*|@(?:local)?(?:\.[A-Za-z_][A-Za-z0-9_-]*)+|\{[A-Za-z_][A-Za-z0-9_-]*\})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Writes every property unconditionally. XAttribute throws on a null value, so these
    /// properties must be non-null here. Bools are written as "true"/"false" and enums by name,
    /// which is the form ReadOptionalBool and ReadEnum accept.
    /// </summary>
    private static void AddChoiceAttributes(XElement e, ChoiceNode n) => e.Add(
        new XAttribute("binding", n.Binding), new XAttribute("command", n.Command), new XAttribute("text", n.Text),
        new XAttribute("onText", n.OnText), new XAttribute("offText", n.OffText), new XAttribute("onValue", n.OnValue),
        new XAttribute("offValue", n.OffValue), new XAttribute("selectedValue", n.SelectedValue), new XAttribute("groupName", n.GroupName),
        new XAttribute("options", n.Options), new XAttribute("allowIndeterminate", n.AllowIndeterminate), new XAttribute("inverted", n.Inverted),
        new XAttribute("allowEmpty", n.AllowEmpty), new XAttribute("readOnly", n.ReadOnly), new XAttribute("confirmWrite", n.ConfirmWrite),
        new XAttribute("activeFill", n.ActiveFill));
    /// <summary>
    /// Same unconditional pattern as AddChoiceAttributes. Integer and bool values go through
    /// XAttribute's own invariant conversion, not FormatNumber.
    /// </summary>
    private static void AddTemporalAttributes(XElement e, TemporalNode n) => e.Add(
        new XAttribute("binding", n.Binding), new XAttribute("command", n.Command), new XAttribute("source", n.Source),
        new XAttribute("editable", n.Editable), new XAttribute("clockDisplayMode", n.ClockDisplayMode), new XAttribute("dateFormat", n.DateFormat),
        new XAttribute("timeFormat", n.TimeFormat), new XAttribute("format", n.Format), new XAttribute("timeZoneId", n.TimeZoneId),
        new XAttribute("showSeconds", n.ShowSeconds), new XAttribute("blinkSeparator", n.BlinkSeparator), new XAttribute("stepSeconds", n.StepSeconds),
        new XAttribute("durationUnit", n.DurationUnit), new XAttribute("allowNegative", n.AllowNegative), new XAttribute("confirmWrite", n.ConfirmWrite));
    /// <summary>
    /// Double properties are written through FormatNumber so they parse back exactly. The remaining
    /// values use XAttribute's default conversion.
    /// </summary>
    private static void AddSliderAttributes(XElement e, SliderNode n) => e.Add(
        new XAttribute("binding", n.Binding), new XAttribute("command", n.Command), new XAttribute("orientation", n.Orientation),
        new XAttribute("minimum", FormatNumber(n.Minimum)), new XAttribute("maximum", FormatNumber(n.Maximum)), new XAttribute("step", FormatNumber(n.Step)),
        new XAttribute("reversed", n.Reversed), new XAttribute("showTicks", n.ShowTicks), new XAttribute("showValue", n.ShowValue),
        new XAttribute("continuousWrite", n.ContinuousWrite), new XAttribute("activeFill", n.ActiveFill), new XAttribute("readOnly", n.ReadOnly),
        new XAttribute("thumbFill", n.ThumbFill), new XAttribute("thumbWidth", FormatNumber(n.ThumbWidth)), new XAttribute("thumbCornerRadius", FormatNumber(n.ThumbCornerRadius)),
        new XAttribute("thumbStrokeWidth", FormatNumber(n.ThumbStrokeWidth)), new XAttribute("thumbStroke", n.ThumbStroke));

    /// <summary>
    /// Range variant of the slider writer. Each end has its own binding and command, and
    /// "precision" is written without FormatNumber, like the other non-double values.
    /// </summary>
    private static void AddRangeSliderAttributes(XElement e, RangeSliderNode n) => e.Add(
        new XAttribute("lowerBinding", n.LowerBinding), new XAttribute("lowerCommand", n.LowerCommand), new XAttribute("upperBinding", n.UpperBinding),
        new XAttribute("upperCommand", n.UpperCommand), new XAttribute("orientation", n.Orientation), new XAttribute("minimum", FormatNumber(n.Minimum)),
        new XAttribute("maximum", FormatNumber(n.Maximum)), new XAttribute("step", FormatNumber(n.Step)), new XAttribute("minimumSpan", FormatNumber(n.MinimumSpan)),
        new XAttribute("reversed", n.Reversed), new XAttribute("allowCross", n.AllowCross), new XAttribute("showValue", n.ShowValue),
        new XAttribute("continuousWrite", n.ContinuousWrite), new XAttribute("activeFill", n.ActiveFill), new XAttribute("readOnly", n.ReadOnly),
        new XAttribute("precision", n.Precision), new XAttribute("thumbFill", n.ThumbFill), new XAttribute("thumbWidth", FormatNumber(n.ThumbWidth)),
        new XAttribute("thumbCornerRadius", FormatNumber(n.ThumbCornerRadius)), new XAttribute("thumbStrokeWidth", FormatNumber(n.ThumbStrokeWidth)), new XAttribute("thumbStroke", n.ThumbStroke));

    /// <summary>
    /// Thresholds and bounds are written as round-trip doubles. Division counts and flags are
    /// written as plain values.
    /// </summary>
    private static void AddProgressAttributes(XElement e, ProgressNode n) => e.Add(
        new XAttribute("binding", n.Binding), new XAttribute("orientation", n.Orientation), new XAttribute("minimum", FormatNumber(n.Minimum)),
        new XAttribute("maximum", FormatNumber(n.Maximum)), new XAttribute("reversed", n.Reversed), new XAttribute("showValue", n.ShowValue),
        new XAttribute("showPercent", n.ShowPercent), new XAttribute("unit", n.Unit), new XAttribute("thresholdMode", n.ThresholdMode),
        new XAttribute("warningThreshold", FormatNumber(n.WarningThreshold)), new XAttribute("alarmThreshold", FormatNumber(n.AlarmThreshold)),
        new XAttribute("normalColor", n.NormalColor), new XAttribute("warningColor", n.WarningColor), new XAttribute("alarmColor", n.AlarmColor),
        new XAttribute("showScale", n.ShowScale), new XAttribute("majorDivisions", n.MajorDivisions), new XAttribute("minorDivisions", n.MinorDivisions),
        new XAttribute("showScaleLabels", n.ShowScaleLabels), new XAttribute("scaleColor", n.ScaleColor), new XAttribute("scalePlacement", n.ScalePlacement));

    /// <summary>
    /// Angles, thresholds and damping go through FormatNumber. "decimals" and the division counts
    /// are written with XAttribute's own conversion.
    /// </summary>
    private static void AddNeedleGaugeAttributes(XElement e, NeedleGaugeNode n) => e.Add(
        new XAttribute("binding", n.Binding), new XAttribute("gaugeStyle", n.GaugeStyle), new XAttribute("minimum", FormatNumber(n.Minimum)),
        new XAttribute("maximum", FormatNumber(n.Maximum)), new XAttribute("startAngle", FormatNumber(n.StartAngle)), new XAttribute("endAngle", FormatNumber(n.EndAngle)),
        new XAttribute("majorDivisions", n.MajorDivisions), new XAttribute("minorDivisions", n.MinorDivisions), new XAttribute("unit", n.Unit),
        new XAttribute("decimals", n.Decimals), new XAttribute("showValue", n.ShowValue), new XAttribute("showScaleLabels", n.ShowScaleLabels),
        new XAttribute("scaleColor", n.ScaleColor), new XAttribute("normalColor", n.NormalColor), new XAttribute("warningColor", n.WarningColor),
        new XAttribute("alarmColor", n.AlarmColor), new XAttribute("warningThreshold", FormatNumber(n.WarningThreshold)), new XAttribute("alarmThreshold", FormatNumber(n.AlarmThreshold)),
        new XAttribute("thresholdDisplay", n.ThresholdDisplay), new XAttribute("dampingMilliseconds", FormatNumber(n.DampingMilliseconds)), new XAttribute("alarmZones", n.AlarmZones));

    /// <summary>
    /// Null, empty and whitespace-only values are skipped, so the attribute is absent rather than
    /// blank. The readers then treat it as missing.
    /// </summary>
    private static void AddOptional(XElement element, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) element.Add(new XAttribute(name, value));
    }

    /// <summary>
    /// Parses case-insensitively, so "center" matches a member named Center. Enum.TryParse also
    /// accepts numeric text and comma-separated names. A whitespace-only value returns the fallback
    /// silently. An unknown name adds METAML021 located at the attribute and returns the fallback.
    /// </summary>
    private static T ReadEnum<T>(XElement element, string name, T fallback, ICollection<MetaMlDiagnostic> diagnostics) where T : struct, Enum
    {
        var raw = ReadOptionalString(element, name);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        if (Enum.TryParse<T>(raw, ignoreCase: true, out var result)) return result;
        diagnostics.Add(CreateDiagnostic("METAML021", DiagnosticSeverity.Error, $"Attribute '{name}' has unsupported value '{raw}'.", element.Attribute(name)));
        return fallback;
    }

    /// <summary>
    /// Whitespace-only counts as missing and reports METAML005 at the element. A non-blank value is
    /// returned untrimmed.
    /// </summary>
    private static string? ReadRequiredString(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var value = ReadOptionalString(element, name);
        if (!string.IsNullOrWhiteSpace(value)) return value;
        diagnostics.Add(CreateDiagnostic("METAML005", DiagnosticSeverity.Error, $"Attribute '{name}' is required on <{element.Name.LocalName}>.", element));
        return null;
    }

    /// <summary>
    /// Casting an XAttribute to string gives null when the attribute is absent, which the other
    /// readers rely on.
    /// </summary>
    private static string? ReadOptionalString(XElement element, string name) => (string?)element.Attribute(name);

    /// <summary>
    /// A malformed value is reported once, as METAML006 from ReadOptionalDouble. METAML005 is added
    /// only when the attribute is truly absent. For example, x="abc" yields one METAML006, and a
    /// missing x yields one METAML005.
    /// </summary>
    private static double? ReadRequiredDouble(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var result = ReadOptionalDouble(element, name, diagnostics);
        if (result.HasValue) return result;
        if (element.Attribute(name) is null) diagnostics.Add(CreateDiagnostic("METAML005", DiagnosticSeverity.Error, $"Attribute '{name}' is required on <{element.Name.LocalName}>.", element));
        return null;
    }

    private static double? ReadOptionalDouble(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute is null) return null;
        // NumberStyles.Float with the invariant culture accepts a sign, "." as the decimal point,
        // an exponent and surrounding whitespace. "1e3" gives 1000, while "1,5" and thousands
        // separators fail.
        if (double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        diagnostics.Add(CreateDiagnostic("METAML006", DiagnosticSeverity.Error, $"Attribute '{name}' must be a number.", element));
        return null;
    }

    private static int? ReadOptionalInt(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute is null) return null;
        // A value outside the int range, such as "3000000000", fails TryParse and is reported as
        // METAML007.
        if (int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
        diagnostics.Add(CreateDiagnostic("METAML007", DiagnosticSeverity.Error, $"Attribute '{name}' must be an integer.", element));
        return null;
    }

    private static bool? ReadOptionalBool(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute is null) return null;
        // bool.TryParse ignores case and surrounding whitespace, so "True" passes but "1" and
        // "yes" fail. Unlike the number readers, this diagnostic is located at the attribute
        // rather than the element.
        if (bool.TryParse(attribute.Value, out var value)) return value;
        diagnostics.Add(CreateDiagnostic("METAML014", DiagnosticSeverity.Error, $"Attribute '{name}' must be true or false.", attribute));
        return null;
    }

    /// <summary>
    /// XObject implements IXmlLineInfo. Positions are present only when the document was loaded
    /// with line info. Otherwise, or when source is null, line and column are both null.
    /// </summary>
    private static MetaMlDiagnostic CreateDiagnostic(string code, DiagnosticSeverity severity, string message, XObject? source)
    {
        IXmlLineInfo? lineInfo = source;
        var hasLineInfo = lineInfo is not null && lineInfo.HasLineInfo();
        return new MetaMlDiagnostic(code, severity, message, hasLineInfo ? (int?)lineInfo!.LineNumber : null, hasLineInfo ? (int?)lineInfo!.LinePosition : null, null);
    }

    /// <summary>
    /// The "R" format gives text that parses back to the same double. For example, 0.1 becomes
    /// "0.1" and 1e20 becomes "1E+20".
    /// </summary>
    private static string FormatNumber(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static void ValidateAttributes(XElement element, IEnumerable<string> allowedNames, ICollection<MetaMlDiagnostic> diagnostics)
    {
        // The set is rebuilt on each call and is ordinal, so "Width" is rejected where "width" is
        // allowed.
        var allowed = allowedNames.ToHashSet(StringComparer.Ordinal);
        // xmlns declarations are skipped so they are never reported. Only the local name is
        // checked, so a prefixed attribute passes if its local name is allowed.
        foreach (var attribute in element.Attributes().Where(item => !item.IsNamespaceDeclaration))
        {
            if (!allowed.Contains(attribute.Name.LocalName))
            {
                diagnostics.Add(CreateDiagnostic("METAML008", DiagnosticSeverity.Error,
                    $"Attribute '{attribute.Name.LocalName}' is not allowed on <{element.Name.LocalName}>.", attribute));
            }
        }
    }

    /// <summary>
    /// Only adds diagnostics. A blank value is accepted when the attribute is optional, and
    /// reported as METAML009 at the element when it is required.
    /// </summary>
    private static void ValidateSymbolicReference(XElement element, string attributeName, bool required, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var value = ReadOptionalString(element, attributeName);
        if (string.IsNullOrWhiteSpace(value))
        {
            if (required)
                diagnostics.Add(CreateDiagnostic("METAML009", DiagnosticSeverity.Error,
                    $"Attribute '{attributeName}' must contain a symbolic reference.", element));
            return;
        }

        // The value is matched untrimmed, so " Tank1" fails. A mismatch is reported as METAML010
        // at the attribute.
        if (!SymbolicReferencePattern.IsMatch(value))
        {
            diagnostics.Add(CreateDiagnostic("METAML010", DiagnosticSeverity.Error,
                $"Attribute '{attributeName}' must be a symbolic reference, not executable code.", element.Attribute(attributeName)));
        }
    }

    /// <summary>
    /// Fills the passed workspace in place. Errors raised here use METAML_EDITOR, while the reader
    /// helpers add their own codes to the same collection. Only direct children of root are
    /// searched. No EditorWorkspace means nothing to do, and two or more reports the second and
    /// parses neither.
    /// </summary>
    private static void ParseEditorWorkspace(XElement root, ScreenEditorWorkspace workspace, ICollection<MetaMlDiagnostic> errors)
    {
        void Error(string message, XObject source) => errors.Add(CreateDiagnostic("METAML_EDITOR", DiagnosticSeverity.Error, message, source));

        var workspaces = root.Elements("EditorWorkspace").ToArray();
        if (workspaces.Length == 0) return;
        if (workspaces.Length != 1)
        {
            Error("Only one EditorWorkspace is allowed.", workspaces[1]);
            return;
        }

        var editorWorkspace = workspaces[0];
        ValidateAttributes(editorWorkspace, ["version"], errors);
        // The version must be exactly "1", so "1.0" is rejected. A missing version reports
        // METAML005 and then this error, because null is not "1".
        if (ReadRequiredString(editorWorkspace, "version", errors) != "1")
        {
            Error("Unsupported EditorWorkspace version.", editorWorkspace);
            return;
        }

        // Unknown children are reported, but parsing of Bounds and Guides continues.
        foreach (var child in editorWorkspace.Elements().Where(e => e.Name != "Guides" && e.Name != "Bounds"))
            Error("Unknown EditorWorkspace element.", child);

        var bounds = editorWorkspace.Elements("Bounds").ToArray();
        // Unlike duplicate Guides, a second Bounds is reported and the first is still applied.
        if (bounds.Length > 1)
            Error("Only one Bounds is allowed.", bounds[1]);
        if (bounds.Length == 1)
        {
            var boundsElement = bounds[0];
            ValidateAttributes(boundsElement, ["x", "y", "width", "height", "left", "top", "right", "bottom"], errors);
            if (boundsElement.HasElements)
                Error("Bounds cannot contain children.", boundsElement);
            var x = ReadRequiredDouble(boundsElement, "x", errors);
            var y = ReadRequiredDouble(boundsElement, "y", errors);
            var width = ReadRequiredDouble(boundsElement, "width", errors);
            var height = ReadRequiredDouble(boundsElement, "height", errors);
            // Bounds is assigned only when all four required numbers parse; otherwise the
            // workspace keeps its existing Bounds. The margins default to 0 and are read only
            // inside this branch, so a malformed "left" is reported only when x, y, width and
            // height are valid.
            if (x is not null && y is not null && width is not null && height is not null)
                workspace.Bounds = new ScreenWorkspaceBounds(x.Value, y.Value, width.Value, height.Value,
                    ReadOptionalDouble(boundsElement, "left", errors) ?? 0.0,
                    ReadOptionalDouble(boundsElement, "top", errors) ?? 0.0,
                    ReadOptionalDouble(boundsElement, "right", errors) ?? 0.0,
                    ReadOptionalDouble(boundsElement, "bottom", errors) ?? 0.0);
        }

        var guideContainers = editorWorkspace.Elements("Guides").ToArray();
        // Stops before adding any guide. Bounds already applied above stay set.
        if (guideContainers.Length > 1)
        {
            Error("Only one Guides container is allowed.", guideContainers[1]);
            return;
        }

        if (guideContainers.Length == 0) return;
        // Guides takes no attributes, so any attribute on it is an error.
        ValidateAttributes(guideContainers[0], [], errors);

        foreach (var guide in guideContainers[0].Elements())
        {
            if (guide.Name != "Guide") { Error("Only Guide is allowed inside Guides.", guide); continue; }
            ValidateAttributes(guide, ["id", "axis", "coordinate", "locked", "visible"], errors);
            if (guide.HasElements) Error("Guide cannot contain child elements.", guide);
            var id = ReadRequiredString(guide, "id", errors);
            var coordinate = ReadRequiredDouble(guide, "coordinate", errors);
            var axisRaw = ReadRequiredString(guide, "axis", errors);
            // The axis must be exactly "X" or "Y". The string pattern rejects lowercase and
            // numeric text such as "0", which Enum.TryParse alone would accept. A missing axis
            // gets both METAML005 and this error, and the guide is skipped.
            if (!Enum.TryParse<ScreenGuideAxis>(axisRaw, false, out var axis) || axisRaw is not ("X" or "Y")) { Error("Guide axis must be X or Y.", guide); continue; }
            // Because locked and visible are read only for added guides, malformed flags on a
            // skipped guide go unreported.
            if (id is null || coordinate is null) continue;
            // Guides are added in document order without a duplicate-id check. Locked defaults to
            // false and visible to true.
            workspace.Guides.Add(new ScreenGuideDefinition(id, axis, coordinate.Value, ReadOptionalBool(guide, "locked", errors) ?? false, ReadOptionalBool(guide, "visible", errors) ?? true));
        }
    }

    private static void SerializeEditorWorkspace(XElement root, ScreenEditorWorkspace workspace)
    {
        // With no guides and no bounds, nothing is written. Reading the file back then leaves the
        // workspace unchanged.
        if (workspace.Guides.Count == 0 && workspace.Bounds is null) return;
        var editorWorkspace = new XElement("EditorWorkspace", new XAttribute("version", "1"));
        var boundsValue = workspace.Bounds;
        if (boundsValue is not null)
        {
            // All eight numbers are written, including zero margins, so the required x, y, width
            // and height are always present for ParseEditorWorkspace.
            editorWorkspace.Add(new XElement("Bounds",
                new XAttribute("x", FormatNumber(boundsValue.X)), new XAttribute("y", FormatNumber(boundsValue.Y)),
                new XAttribute("width", FormatNumber(boundsValue.Width)), new XAttribute("height", FormatNumber(boundsValue.Height)),
                new XAttribute("left", FormatNumber(boundsValue.Left)), new XAttribute("top", FormatNumber(boundsValue.Top)),
                new XAttribute("right", FormatNumber(boundsValue.Right)), new XAttribute("bottom", FormatNumber(boundsValue.Bottom))));
        }
        if (workspace.Guides.Count > 0)
        {
            // Guides are sorted ordinally by id so the output is stable whatever the list order;
            // for example, "g10" comes before "g2". Axis is written by enum name, which the parser
            // requires to be "X" or "Y".
            var container = new XElement("Guides", workspace.Guides.OrderBy(g => g.Id, StringComparer.Ordinal).Select(g => new XElement("Guide",
                new XAttribute("id", g.Id), new XAttribute("axis", g.Axis), new XAttribute("coordinate", FormatNumber(g.Coordinate)),
                new XAttribute("locked", g.Locked), new XAttribute("visible", g.Visible))));
            editorWorkspace.Add(container);
        }
        // The workspace element is appended after root's existing children.
        root.Add(editorWorkspace);
    }
}
