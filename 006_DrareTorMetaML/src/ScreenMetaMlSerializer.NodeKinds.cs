/*
 * Builds MetaML scene nodes from XML elements, and maps nodes back to their binding attributes and
 * XML attributes. Each Parse method receives the element, an id and a kind, orientation or style
 * already chosen by its caller. It creates the node and fills each property from an optional
 * attribute, falling back to a fixed default when the read yields null. Numeric, boolean and enum
 * reads are given the diagnostics collection d, while plain string reads are not.
 * GetNodeReferences lists a node's binding and command attributes by name, and AddInputAttributes
 * writes an InputNode back out in the attribute names that ParseInput reads.
 */
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

/// <summary>Serializes a <see cref="ScreenDocument"/> to MetaML XML and strictly deserializes it back.</summary>
public sealed partial class ScreenMetaMlSerializer
{
    /// <summary>
    /// Unlike the other parsers, this one sets properties one by one after construction. With no
    /// attributes at all, it yields an open, unsmoothed two-point line "0,50 100,50" with Round
    /// caps and joins, empty path data, a 0,0,100,100 path view box, and an arc from -135 to 135
    /// degrees.
    /// </summary>
    private static VectorGraphicNode ParseVector(XElement e, string id, VectorGraphicKind kind, ICollection<MetaMlDiagnostic> d)
    {
        var vector = new VectorGraphicNode(id, kind) { Points = ReadOptionalString(e, "points") ?? "0,50 100,50" };
        // Comparing with true turns a null result, which includes an absent attribute, into false.
        // Closed, Smooth and ArrowAtStart are read the same way.
        vector.Closed = ReadOptionalBool(e, "closed", d) == true;
        vector.PathData = ReadOptionalString(e, "pathData") ?? string.Empty;
        vector.PathViewBoxX = ReadOptionalDouble(e, "pathViewBoxX", d) ?? 0;
        vector.PathViewBoxY = ReadOptionalDouble(e, "pathViewBoxY", d) ?? 0;
        vector.PathViewBoxWidth = ReadOptionalDouble(e, "pathViewBoxWidth", d) ?? 100;
        vector.PathViewBoxHeight = ReadOptionalDouble(e, "pathViewBoxHeight", d) ?? 100;
        vector.ArcStartAngle = ReadOptionalDouble(e, "arcStartAngle", d) ?? -135;
        vector.ArcEndAngle = ReadOptionalDouble(e, "arcEndAngle", d) ?? 135;
        vector.Smooth = ReadOptionalBool(e, "smooth", d) == true;
        vector.LineCap = ReadOptionalString(e, "lineCap") ?? "Round";
        vector.LineJoin = ReadOptionalString(e, "lineJoin") ?? "Round";
        vector.ArmThickness = ReadOptionalDouble(e, "armThickness", d) ?? 24;
        vector.ArrowHeadLength = ReadOptionalDouble(e, "arrowHeadLength", d) ?? 36;
        vector.ArrowHeadWidth = ReadOptionalDouble(e, "arrowHeadWidth", d) ?? 48;
        vector.ArrowAtStart = ReadOptionalBool(e, "arrowAtStart", d) == true;
        // The fallback depends on the kind. With no arrowAtEnd attribute, an Arrow kind gets an
        // end arrowhead and every other kind gets none. An explicit attribute value wins in both
        // cases.
        vector.ArrowAtEnd = ReadOptionalBool(e, "arrowAtEnd", d) ?? kind == VectorGraphicKind.Arrow;
        // Endpoint shapes default to None and directions to Outward for both ends. Sizes default
        // to 14 each, independently of whether a shape is set.
        vector.StartEndpointShape = ReadEnum(e, "startEndpointShape", LineEndpointShape.None, d);
        vector.EndEndpointShape = ReadEnum(e, "endEndpointShape", LineEndpointShape.None, d);
        vector.StartEndpointSize = ReadOptionalDouble(e, "startEndpointSize", d) ?? 14;
        vector.EndEndpointSize = ReadOptionalDouble(e, "endEndpointSize", d) ?? 14;
        vector.StartEndpointDirection = ReadEnum(e, "startEndpointDirection", LineEndpointDirection.Outward, d);
        vector.EndEndpointDirection = ReadEnum(e, "endEndpointDirection", LineEndpointDirection.Outward, d);
        return vector;
    }

    /// <summary>
    /// Minimum and Maximum have no fallback, so an absent bound stays null; a slider instead gets 0
    /// and 100. Other defaults are Step 1, Decimals 0, MaxLength 128, the "•" mask character,
    /// reveal button shown, clear after write, step buttons shown, and writes on LostFocus.
    /// </summary>
    private static InputNode ParseInput(XElement e, string id, InputKind kind, ICollection<MetaMlDiagnostic> d) => new(id, kind)
    {
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Command = ReadOptionalString(e, "command") ?? string.Empty,
        Placeholder = ReadOptionalString(e, "placeholder") ?? string.Empty,
        InitialValue = ReadOptionalString(e, "initialValue") ?? string.Empty,
        Minimum = ReadOptionalDouble(e, "minimum", d),
        Maximum = ReadOptionalDouble(e, "maximum", d),
        Step = ReadOptionalDouble(e, "step", d) ?? 1,
        Decimals = ReadOptionalInt(e, "decimals", d) ?? 0,
        Unit = ReadOptionalString(e, "unit") ?? string.Empty,
        MaxLength = ReadOptionalInt(e, "maxLength", d) ?? 128,
        Multiline = ReadOptionalBool(e, "multiline", d) ?? false,
        Pattern = ReadOptionalString(e, "pattern") ?? string.Empty,
        MaskCharacter = ReadOptionalString(e, "maskCharacter") ?? "•",
        ShowRevealButton = ReadOptionalBool(e, "showRevealButton", d) ?? true,
        ClearAfterWrite = ReadOptionalBool(e, "clearAfterWrite", d) ?? true,
        ReadOnly = ReadOptionalBool(e, "readOnly", d) ?? false,
        ShowButtons = ReadOptionalBool(e, "showButtons", d) ?? true,
        DisableManualInput = ReadOptionalBool(e, "disableManualInput", d) ?? false,
        DisableMouseWheel = ReadOptionalBool(e, "disableMouseWheel", d) ?? false,
        WriteTrigger = ReadEnum(e, "writeTrigger", ValueWriteTrigger.LostFocus, d),
        ConfirmWrite = ReadOptionalBool(e, "confirmWrite", d) ?? false
    };

    /// <summary>
    /// Toggle texts default to On and Off, with written values "true" and "false". SelectedValue
    /// defaults to "1", which matches the value of the second entry in the default two-entry
    /// Options text. The active fill defaults to "#276FDB".
    /// </summary>
    private static ChoiceNode ParseChoice(XElement e, string id, ChoiceKind kind, ICollection<MetaMlDiagnostic> d) => new(id, kind)
    {
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Command = ReadOptionalString(e, "command") ?? string.Empty,
        Text = ReadOptionalString(e, "text") ?? string.Empty,
        OnText = ReadOptionalString(e, "onText") ?? "On",
        OffText = ReadOptionalString(e, "offText") ?? "Off",
        OnValue = ReadOptionalString(e, "onValue") ?? "true",
        OffValue = ReadOptionalString(e, "offValue") ?? "false",
        SelectedValue = ReadOptionalString(e, "selectedValue") ?? "1",
        GroupName = ReadOptionalString(e, "groupName") ?? string.Empty,
        Options = ReadOptionalString(e, "options") ?? "Option 1=1;Option 2=2",
        AllowIndeterminate = ReadOptionalBool(e, "allowIndeterminate", d) ?? false,
        Inverted = ReadOptionalBool(e, "inverted", d) ?? false,
        AllowEmpty = ReadOptionalBool(e, "allowEmpty", d) ?? false,
        ReadOnly = ReadOptionalBool(e, "readOnly", d) ?? false,
        ConfirmWrite = ReadOptionalBool(e, "confirmWrite", d) ?? false,
        ActiveFill = ReadOptionalString(e, "activeFill") ?? "#276FDB"
    };

    /// <summary>
    /// When no format attribute is present, a temporary TemporalNode of the same kind is built only
    /// to read its Format. This keeps the fallback equal to whatever the constructor assigns for
    /// that kind; the id "format" belongs only to that throwaway node. Date and time formats fall
    /// back to "yyyy-MM-dd" and "HH:mm:ss". Source falls back to SystemLocal and DurationUnit to
    /// Seconds.
    /// </summary>
    private static TemporalNode ParseTemporal(XElement e, string id, TemporalKind kind, ICollection<MetaMlDiagnostic> d) => new(id, kind)
    {
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Command = ReadOptionalString(e, "command") ?? string.Empty,
        Source = ReadEnum(e, "source", TemporalSource.SystemLocal, d),
        Editable = ReadOptionalBool(e, "editable", d) ?? false,
        ClockDisplayMode = ReadEnum(e, "clockDisplayMode", ClockDisplayMode.DateTime, d),
        DateFormat = ReadOptionalString(e, "dateFormat") ?? "yyyy-MM-dd",
        TimeFormat = ReadOptionalString(e, "timeFormat") ?? "HH:mm:ss",
        Format = ReadOptionalString(e, "format") ?? new TemporalNode("format", kind).Format,
        TimeZoneId = ReadOptionalString(e, "timeZoneId") ?? string.Empty,
        ShowSeconds = ReadOptionalBool(e, "showSeconds", d) ?? true,
        BlinkSeparator = ReadOptionalBool(e, "blinkSeparator", d) ?? false,
        StepSeconds = ReadOptionalInt(e, "stepSeconds", d) ?? 1,
        DurationUnit = ReadEnum(e, "durationUnit", DurationUnit.Seconds, d),
        AllowNegative = ReadOptionalBool(e, "allowNegative", d) ?? false,
        ConfirmWrite = ReadOptionalBool(e, "confirmWrite", d) ?? false
    };

    /// <summary>
    /// The orientation argument both builds the node and serves as the fallback for the orientation
    /// attribute. The attribute therefore overrides what the caller passed. Example: a horizontal
    /// call on an element with a vertical orientation attribute ends up Vertical. The range
    /// defaults to 0..100 with step 1, and the thumb to 18 wide, corner radius 9 and stroke width
    /// 2.
    /// </summary>
    private static SliderNode ParseSlider(XElement e, string id, ComponentOrientation orientation, ICollection<MetaMlDiagnostic> d) => new(id, orientation)
    {
        Orientation = ReadEnum(e, "orientation", orientation, d),
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Command = ReadOptionalString(e, "command") ?? string.Empty,
        Minimum = ReadOptionalDouble(e, "minimum", d) ?? 0,
        Maximum = ReadOptionalDouble(e, "maximum", d) ?? 100,
        Step = ReadOptionalDouble(e, "step", d) ?? 1,
        Reversed = ReadOptionalBool(e, "reversed", d) ?? false,
        ShowTicks = ReadOptionalBool(e, "showTicks", d) ?? false,
        ShowValue = ReadOptionalBool(e, "showValue", d) ?? true,
        ContinuousWrite = ReadOptionalBool(e, "continuousWrite", d) ?? false,
        ActiveFill = ReadOptionalString(e, "activeFill") ?? "#276FDB",
        ReadOnly = ReadOptionalBool(e, "readOnly", d) ?? false,
        ThumbFill = ReadOptionalString(e, "thumbFill") ?? "#EEF1F8",
        ThumbWidth = ReadOptionalDouble(e, "thumbWidth", d) ?? 18,
        ThumbCornerRadius = ReadOptionalDouble(e, "thumbCornerRadius", d) ?? 9,
        ThumbStrokeWidth = ReadOptionalDouble(e, "thumbStrokeWidth", d) ?? 2,
        ThumbStroke = ReadOptionalString(e, "thumbStroke") ?? "#276FDB"
    };

    /// <summary>
    /// Same layout as ParseSlider, except that each end has its own binding and command pair.
    /// MinimumSpan defaults to 0, crossing is off, and Precision defaults to 0 decimal places.
    /// </summary>
    private static RangeSliderNode ParseRangeSlider(XElement e, string id, ComponentOrientation orientation, ICollection<MetaMlDiagnostic> d) => new(id, orientation)
    {
        Orientation = ReadEnum(e, "orientation", orientation, d),
        LowerBinding = ReadOptionalString(e, "lowerBinding") ?? string.Empty,
        LowerCommand = ReadOptionalString(e, "lowerCommand") ?? string.Empty,
        UpperBinding = ReadOptionalString(e, "upperBinding") ?? string.Empty,
        UpperCommand = ReadOptionalString(e, "upperCommand") ?? string.Empty,
        Minimum = ReadOptionalDouble(e, "minimum", d) ?? 0,
        Maximum = ReadOptionalDouble(e, "maximum", d) ?? 100,
        Step = ReadOptionalDouble(e, "step", d) ?? 1,
        MinimumSpan = ReadOptionalDouble(e, "minimumSpan", d) ?? 0,
        Reversed = ReadOptionalBool(e, "reversed", d) ?? false,
        AllowCross = ReadOptionalBool(e, "allowCross", d) ?? false,
        ShowValue = ReadOptionalBool(e, "showValue", d) ?? true,
        ContinuousWrite = ReadOptionalBool(e, "continuousWrite", d) ?? false,
        ActiveFill = ReadOptionalString(e, "activeFill") ?? "#276FDB",
        ReadOnly = ReadOptionalBool(e, "readOnly", d) ?? false,
        Precision = ReadOptionalInt(e, "precision", d) ?? 0,
        ThumbFill = ReadOptionalString(e, "thumbFill") ?? "#EEF1F8",
        ThumbWidth = ReadOptionalDouble(e, "thumbWidth", d) ?? 18,
        ThumbCornerRadius = ReadOptionalDouble(e, "thumbCornerRadius", d) ?? 9,
        ThumbStrokeWidth = ReadOptionalDouble(e, "thumbStrokeWidth", d) ?? 2,
        ThumbStroke = ReadOptionalString(e, "thumbStroke") ?? "#276FDB"
    };

    /// <summary>
    /// Orientation follows the same override rule as ParseSlider. With the default Rising mode and
    /// a 0..100 range, the thresholds fall back to 70 for warning and 90 for alarm, with green,
    /// amber and red colors. The scale is hidden by default but set to 5 major and 4 minor
    /// divisions, placed at End.
    /// </summary>
    private static ProgressNode ParseProgress(XElement e, string id, ComponentOrientation orientation, ICollection<MetaMlDiagnostic> d) => new(id, orientation)
    {
        Orientation = ReadEnum(e, "orientation", orientation, d),
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Minimum = ReadOptionalDouble(e, "minimum", d) ?? 0,
        Maximum = ReadOptionalDouble(e, "maximum", d) ?? 100,
        Reversed = ReadOptionalBool(e, "reversed", d) ?? false,
        ShowValue = ReadOptionalBool(e, "showValue", d) ?? true,
        ShowPercent = ReadOptionalBool(e, "showPercent", d) ?? false,
        Unit = ReadOptionalString(e, "unit") ?? string.Empty,
        ThresholdMode = ReadEnum(e, "thresholdMode", ProgressThresholdMode.Rising, d),
        WarningThreshold = ReadOptionalDouble(e, "warningThreshold", d) ?? 70,
        AlarmThreshold = ReadOptionalDouble(e, "alarmThreshold", d) ?? 90,
        NormalColor = ReadOptionalString(e, "normalColor") ?? "#35C77A",
        WarningColor = ReadOptionalString(e, "warningColor") ?? "#E6B93A",
        AlarmColor = ReadOptionalString(e, "alarmColor") ?? "#F06A6A",
        ShowScale = ReadOptionalBool(e, "showScale", d) ?? false,
        MajorDivisions = ReadOptionalInt(e, "majorDivisions", d) ?? 5,
        MinorDivisions = ReadOptionalInt(e, "minorDivisions", d) ?? 4,
        ShowScaleLabels = ReadOptionalBool(e, "showScaleLabels", d) ?? true,
        ScaleColor = ReadOptionalString(e, "scaleColor") ?? "#EEF1F8",
        ScalePlacement = ReadEnum(e, "scalePlacement", ProgressScalePlacement.End, d)
    };

    /// <summary>
    /// The angle and threshold-display defaults come from the style argument, not from the
    /// gaugeStyle attribute read just before. Example: a Circular call with no angle attributes
    /// sweeps from -225 to 45 degrees, while any other style sweeps from -135 to 135; both cover
    /// 270 degrees. Only the Alarm style defaults to threshold markers. NormalColor falls back
    /// first to a needleColor attribute and only then to "#35C77A". Damping defaults to 180 ms.
    /// </summary>
    private static NeedleGaugeNode ParseNeedleGauge(XElement e, string id, NeedleGaugeStyle style, ICollection<MetaMlDiagnostic> d) => new(id, style)
    {
        GaugeStyle = ReadEnum(e, "gaugeStyle", style, d),
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Minimum = ReadOptionalDouble(e, "minimum", d) ?? 0,
        Maximum = ReadOptionalDouble(e, "maximum", d) ?? 100,
        StartAngle = ReadOptionalDouble(e, "startAngle", d) ?? (style == NeedleGaugeStyle.Circular ? -225 : -135),
        EndAngle = ReadOptionalDouble(e, "endAngle", d) ?? (style == NeedleGaugeStyle.Circular ? 45 : 135),
        MajorDivisions = ReadOptionalInt(e, "majorDivisions", d) ?? 10,
        MinorDivisions = ReadOptionalInt(e, "minorDivisions", d) ?? 5,
        Unit = ReadOptionalString(e, "unit") ?? string.Empty,
        Decimals = ReadOptionalInt(e, "decimals", d) ?? 0,
        ShowValue = ReadOptionalBool(e, "showValue", d) ?? true,
        ShowScaleLabels = ReadOptionalBool(e, "showScaleLabels", d) ?? true,
        ScaleColor = ReadOptionalString(e, "scaleColor") ?? "#EEF1F8",
        NormalColor = ReadOptionalString(e, "normalColor") ?? ReadOptionalString(e, "needleColor") ?? "#35C77A",
        WarningColor = ReadOptionalString(e, "warningColor") ?? "#E6B93A",
        AlarmColor = ReadOptionalString(e, "alarmColor") ?? "#F06A6A",
        WarningThreshold = ReadOptionalDouble(e, "warningThreshold", d) ?? 70,
        AlarmThreshold = ReadOptionalDouble(e, "alarmThreshold", d) ?? 90,
        DampingMilliseconds = ReadOptionalDouble(e, "dampingMilliseconds", d) ?? 180,
        ThresholdDisplay = ReadEnum(e, "thresholdDisplay", style == NeedleGaugeStyle.Alarm ? NeedleGaugeThresholdDisplay.Markers : NeedleGaugeThresholdDisplay.None, d),
        AlarmZones = ReadOptionalString(e, "alarmZones") ?? "70:#35C77A;90:#E6B93A;100:#F06A6A"
    };

    /// <summary>
    /// Defaults give a hex value without alpha, an empty palette, a visible color code, and no
    /// write confirmation.
    /// </summary>
    private static ColorPickerNode ParseColorPicker(XElement e, string id, ICollection<MetaMlDiagnostic> d) => new(id)
    {
        Binding = ReadOptionalString(e, "binding") ?? string.Empty,
        Command = ReadOptionalString(e, "command") ?? string.Empty,
        ValueFormat = ReadEnum(e, "valueFormat", ColorValueFormat.Hex, d),
        AllowAlpha = ReadOptionalBool(e, "allowAlpha", d) ?? false,
        Palette = ReadOptionalString(e, "palette") ?? string.Empty,
        ShowCode = ReadOptionalBool(e, "showCode", d) ?? true,
        ConfirmWrite = ReadOptionalBool(e, "confirmWrite", d) ?? false
    };

    /// <summary>
    /// ActionTarget is read from the attribute named "target", not from one named after the
    /// property. The indicator refreshes every 1000 ms by default, and a click falls back to
    /// NavigateScreen. The conditions text defaults to "Low;High;BadQuality".
    /// </summary>
    private static EventIndicatorNode ParseEventIndicator(XElement e, string id, ICollection<MetaMlDiagnostic> d) => new(id)
    {
        Source = ReadEnum(e, "source", EventIndicatorSource.Unacknowledged, d),
        Filter = ReadOptionalString(e, "filter") ?? string.Empty,
        JournalId = ReadOptionalString(e, "journalId") ?? string.Empty,
        ObjectFilter = ReadOptionalString(e, "objectFilter") ?? string.Empty,
        RefreshIntervalMs = ReadOptionalInt(e, "refreshIntervalMs", d) ?? 1000,
        Conditions = ReadOptionalString(e, "conditions") ?? "Low;High;BadQuality",
        ShowCount = ReadOptionalBool(e, "showCount", d) ?? true,
        BlinkOnNew = ReadOptionalBool(e, "blinkOnNew", d) ?? true,
        NormalColor = ReadOptionalString(e, "normalColor") ?? "#35C77A",
        WarningColor = ReadOptionalString(e, "warningColor") ?? "#E6B93A",
        AlarmColor = ReadOptionalString(e, "alarmColor") ?? "#F06A6A",
        ClickAction = ReadEnum(e, "clickAction", ButtonActionType.NavigateScreen, d),
        ActionTarget = ReadOptionalString(e, "target") ?? string.Empty
    };

    /// <summary>
    /// A lazy iterator of attribute-name and value pairs covering every binding and command
    /// reference a node holds. Values are yielded even when empty, so callers must skip blanks
    /// themselves. Nothing is read from the node until the sequence is enumerated.
    /// </summary>
    private static IEnumerable<(string Name, string Value)> GetNodeReferences(SceneNode node)
    {
        // These six visual bindings are yielded for every node, before any type-specific ones.
        yield return ("fillBinding", node.FillBinding);
        yield return ("strokeBinding", node.StrokeBinding);
        yield return ("textColorBinding", node.TextColorBinding);
        yield return ("visibleBinding", node.VisibleBinding);
        yield return ("enabledBinding", node.EnabledBinding);
        yield return ("blinkBinding", node.BlinkBinding);
        // Type patterns are tested in order and the first match wins. A node of any unlisted type,
        // such as a vector, temporal-free event indicator or other plain shape, yields only the
        // six common bindings above.
        switch (node)
        {
            case ButtonNode b: yield return ("binding", b.Binding); break;
            // TextNode.Binding is the only value coalesced here, so a null binding still comes out
            // as an empty string.
            case TextNode t: yield return ("binding", t.Binding ?? string.Empty); break;
            case DiscreteIndicatorNode i: yield return ("binding", i.Binding); break;
            case MultiStateIndicatorNode m: yield return ("binding", m.Binding); break;
            // Editable controls yield both a binding and a command under the same names their
            // parsers read, so a consumer can match these pairs to XML attributes.
            case InputNode n: yield return ("binding", n.Binding); yield return ("command", n.Command); break;
            case ChoiceNode c: yield return ("binding", c.Binding); yield return ("command", c.Command); break;
            case TemporalNode t: yield return ("binding", t.Binding); yield return ("command", t.Command); break;
            case SliderNode s: yield return ("binding", s.Binding); yield return ("command", s.Command); break;
            // A range slider has no single binding. It yields four references, a binding and
            // command for each end, under the lowerBinding, lowerCommand, upperBinding and
            // upperCommand names.
            case RangeSliderNode r: yield return ("lowerBinding", r.LowerBinding); yield return ("lowerCommand", r.LowerCommand); yield return ("upperBinding", r.UpperBinding); yield return ("upperCommand", r.UpperCommand); break;
            case ProgressNode p: yield return ("binding", p.Binding); break;
            case NeedleGaugeNode g: yield return ("binding", g.Binding); break;
            case ColorPickerNode p: yield return ("binding", p.Binding); yield return ("command", p.Command); break;
        }
    }

    /// <summary>
    /// Writes the attributes that ParseInput reads back, under the same names. Step passes through
    /// FormatNumber, while ints are written directly. Bools and the WriteTrigger enum are converted
    /// by XAttribute itself, which gives "true" or "false" and the enum member name.
    /// </summary>
    private static void AddInputAttributes(XElement e, InputNode n)
    {
        e.Add(new XAttribute("binding", n.Binding), new XAttribute("command", n.Command), new XAttribute("placeholder", n.Placeholder), new XAttribute("initialValue", n.InitialValue), new XAttribute("step", FormatNumber(n.Step)), new XAttribute("decimals", n.Decimals), new XAttribute("unit", n.Unit), new XAttribute("maxLength", n.MaxLength), new XAttribute("multiline", n.Multiline), new XAttribute("pattern", n.Pattern), new XAttribute("maskCharacter", n.MaskCharacter), new XAttribute("showRevealButton", n.ShowRevealButton), new XAttribute("clearAfterWrite", n.ClearAfterWrite), new XAttribute("readOnly", n.ReadOnly), new XAttribute("showButtons", n.ShowButtons), new XAttribute("disableManualInput", n.DisableManualInput), new XAttribute("disableMouseWheel", n.DisableMouseWheel), new XAttribute("writeTrigger", n.WriteTrigger), new XAttribute("confirmWrite", n.ConfirmWrite));
        // The bounds are added only when set. An unbounded input therefore has no minimum or
        // maximum attribute, and ParseInput restores it as null instead of a number.
        if (n.Minimum.HasValue) e.Add(new XAttribute("minimum", FormatNumber(n.Minimum.Value)));
        if (n.Maximum.HasValue) e.Add(new XAttribute("maximum", FormatNumber(n.Maximum.Value)));
    }
}
