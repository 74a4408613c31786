/*
 * Decides which editable properties a property panel shows for the current selection of scene
 * nodes, and how their names, groups and enum values are labelled. A single ordered table of
 * descriptors pairs each property key with a category and a predicate on the node, and Common
 * keeps the entries whose predicate holds for every selected node. CategoryName, PropertyName and
 * OptionName read LocalizationService.CurrentLanguage on each call. They use the Russian tables
 * only for exactly "ru-RU", and otherwise split the PascalCase identifier into words. The
 * remaining predicates classify a property name so callers can pick an editor, and
 * DynamicBindingTarget turns a name into a camelCase binding target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Describes only those properties of the selected tree of elements that the project's current
/// runtime actually supports.
/// </summary>
internal static class NodePropertyCatalog
{
    /// <summary>
    /// Category ids stored in each descriptor. CategoryName switches on these same constants, so a
    /// new category needs a case there or it is displayed under its raw id through the default arm.
    /// </summary>
    private const string General = "General";
    /// <summary>
    /// Groups settings for the displayed value, such as ValueFormat, Unit, Format, Options and
    /// DurationUnit.
    /// </summary>
    private const string Values = "Values";
    private const string Appearance = "Appearance";
    /// <summary>
    /// Position, size, rotation and scale fields, plus navigation menu orientation and spacing.
    /// Slider and progress orientation sit under Geometry instead.
    /// </summary>
    private const string Layout = "Layout";
    /// <summary>
    /// The id has no separator. English CategoryName shows it as "Border / Line", and the Russian
    /// branch has its own text.
    /// </summary>
    private const string BorderLine = "BorderLine";
    /// <summary>
    /// Holds tag, asset, menu, journal and source references. Every name that IsTagReference
    /// reports is placed in this group.
    /// </summary>
    private const string Relations = "Relations";
    /// <summary>
    /// Same string as the "Text" property key. Category and property labels go through separate
    /// lookups, so the two never clash.
    /// </summary>
    private const string Text = "Text";
    /// <summary>
    /// English shows this id as "Transformation". In English, only this one and BorderLine differ
    /// from their raw id.
    /// </summary>
    private const string Transform = "Transform";
    /// <summary>
    /// Focus-order fields: TabIndex, IsTabStop and ShowFocusOutline.
    /// </summary>
    private const string Keyboard = "Keyboard";
    private const string Screen = "Screen";
    private const string Behavior = "Behavior";
    /// <summary>
    /// Numeric limits, steps, precision, thresholds, divisions and gauge angles.
    /// </summary>
    private const string Scale = "Scale";
    /// <summary>
    /// Shape data for vector graphics, plus orientation of sliders and progress bars.
    /// </summary>
    private const string Geometry = "Geometry";
    /// <summary>
    /// State-dependent texts, colours, values and images of buttons, indicators and choices, plus
    /// threshold modes and alarm zones.
    /// </summary>
    private const string States = "States";

    /// <summary>
    /// Order here is the display order that Common keeps. An entry without a predicate applies when
    /// reflection finds a public property of that name. Orientation, ValueFormat, NormalColor,
    /// WarningColor and AlarmColor each appear twice, with predicates on different node types, so a
    /// selection mixing those types matches neither entry and hides the field. Four-argument
    /// entries use a key distinct from the backing property: LowerAlarmThreshold is backed by
    /// WarningThreshold for a ProgressNode in LowerUpper mode. Predicates that read node values,
    /// such as StrokeEnabled, TextOverflow, AllowInput, ShowScale, ThresholdMode and ActionType,
    /// make the result change when those values change.
    /// </summary>
    private static readonly IReadOnlyList<NodePropertyDescriptor> Items = new[]
    {
        D("Name", General), D("Description", General), D("Comment", General),
        D("Tags", General), D("SemanticRole", General), D("LayerId", General),
        D("Context", Relations, n => n is ComponentInstanceNode),
        D("Visible", Appearance), D("Locked", General), D("ZIndex", Layout),
        D("X", Layout), D("Y", Layout), D("Width", Layout), D("Height", Layout),
        D("Rotation", Layout), D("ScaleX", Layout), D("ScaleY", Layout),
        D("FillBinding", Relations), D("StrokeBinding", Relations),
        D("TextColorBinding", Relations), D("VisibleBinding", Relations),
        D("EnabledBinding", Relations), D("BlinkBinding", Relations),
        D("Opacity", Appearance), D("FillEnabled", Appearance), D("Fill", Appearance),
        D("FillOpacity", Appearance), D("CornerRadius", Appearance), D("Blink", Appearance),
        D("BlinkScope", Appearance), D("BlinkColor", Appearance),
        D("BlinkDurationMs", Appearance), D("DisabledOpacity", Appearance),
        D("ShadowSize", Appearance), D("ShadowColor", Appearance), D("Cursor", Appearance),
        D("Enabled", Appearance),
        D("BorderEnabled", BorderLine, n => n is TextNode),
        D("StrokeEnabled", BorderLine, n => n is not TextNode),
        D("StrokeOpacity", BorderLine),
        D("Stroke", BorderLine, n => n.StrokeEnabled),
        D("StrokeWidth", BorderLine, n => n.StrokeEnabled),
        D("LineStyle", BorderLine, n => n.StrokeEnabled),
        D("StrokeDash", BorderLine, n => n.StrokeEnabled),
        D("FontFamily", Text), D("FontSize", Text), D("FontBold", Text), D("FontItalic", Text),
        D("TextUnderline", Text), D("HorizontalTextAlignment", Text),
        D("VerticalTextAlignment", Text), D("TextColor", Text), D("TextOpacity", Text),
        D("TabIndex", Keyboard), D("IsTabStop", Keyboard), D("ShowFocusOutline", Keyboard),
        D("ToolTip", Behavior),
        D("AssetId", Relations, n => n is ImageNode),
        D("Stretch", Appearance, n => n is ImageNode),
        D("MenuId", Relations, n => n is NavigationMenuNode),
        D("Orientation", Layout, n => n is NavigationMenuNode),
        D("Presentation", Appearance, n => n is NavigationMenuNode),
        D("SubmenuMode", Behavior, n => n is NavigationMenuNode),
        D("ShowIcons", Appearance, n => n is NavigationMenuNode),
        D("ShowBadges", Appearance, n => n is NavigationMenuNode),
        D("ShowSearch", Appearance, n => n is NavigationMenuNode),
        D("ShowBackButton", Appearance, n => n is NavigationMenuNode),
        D("ShowForwardButton", Appearance, n => n is NavigationMenuNode),
        D("ShowBreadcrumbs", Appearance, n => n is NavigationMenuNode),
        D("ItemSpacing", Layout, n => n is NavigationMenuNode),
        D("Indent", Layout, n => n is NavigationMenuNode),
        D("ItemColor", Appearance, n => n is NavigationMenuNode),
        D("HoverColor", Appearance, n => n is NavigationMenuNode),
        D("ActiveColor", Appearance, n => n is NavigationMenuNode),
        D("BorderColor", BorderLine, n => n is NavigationMenuNode),
        D("BorderWidth", BorderLine, n => n is NavigationMenuNode),
        D("NormalImageAssetId", States, n => n is ButtonNode),
        D("PressedImageAssetId", States, n => n is ButtonNode),
        D("DisabledImageAssetId", States, n => n is ButtonNode),
        D("ImageStretch", Appearance, n => n is ButtonNode or DiscreteIndicatorNode or MultiStateIndicatorNode),
        D("OnImageAssetId", States, n => n is DiscreteIndicatorNode),
        D("OffImageAssetId", States, n => n is DiscreteIndicatorNode),
        D("NoDataImageAssetId", States, n => n is ButtonNode or DiscreteIndicatorNode or MultiStateIndicatorNode),
        D("StateImages", States, n => n is ButtonNode or MultiStateIndicatorNode),
        D("Points", Geometry, n => n is VectorGraphicNode graphic && graphic.GraphicKind != VectorGraphicKind.Path),
        D("PathData", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Path),
        D("PathViewBoxX", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Path),
        D("PathViewBoxY", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Path),
        D("PathViewBoxWidth", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Path),
        D("PathViewBoxHeight", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Path),
        D("ArcStartAngle", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arc),
        D("ArcEndAngle", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arc),
        D("Closed", Geometry, n => n is VectorGraphicNode g && g.GraphicKind != VectorGraphicKind.Path),
        D("Smooth", Geometry, n => n is VectorGraphicNode g && (g.GraphicKind == VectorGraphicKind.Polyline || g.GraphicKind == VectorGraphicKind.BezierPath)),
        D("LineCap", BorderLine, n => n is VectorGraphicNode),
        D("LineJoin", BorderLine, n => n is VectorGraphicNode),
        D("ArmThickness", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Cross),
        D("StartEndpointShape", Geometry, HasLineEndpoints),
        D("StartEndpointSize", Geometry, HasLineEndpoints),
        D("StartEndpointDirection", Geometry, HasLineEndpoints),
        D("EndEndpointShape", Geometry, HasLineEndpoints),
        D("EndEndpointSize", Geometry, HasLineEndpoints),
        D("EndEndpointDirection", Geometry, HasLineEndpoints),
        D("ArrowHeadLength", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arrow),
        D("ArrowHeadWidth", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arrow),
        D("ArrowAtStart", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arrow),
        D("ArrowAtEnd", Geometry, n => n is VectorGraphicNode g && g.GraphicKind == VectorGraphicKind.Arrow),
        D("Binding", Relations, HasBinding), D("Command", Relations, HasCommand),
        D("ValueFormat", Values, n => n is TextNode),
        D("EmptyText", Values, n => n is TextNode),
        D("BadQualityText", Values, n => n is TextNode),
        D("TextOverflow", Text, n => n is TextNode),
        D("MarqueeSpeed", Text, n => n is TextNode text && text.TextOverflow == TextOverflowMode.Marquee),
        D("MarqueeDelay", Text, n => n is TextNode text && text.TextOverflow == TextOverflowMode.Marquee),
        D("MarqueeDirection", Text, n => n is TextNode text && text.TextOverflow == TextOverflowMode.Marquee),
        D("Placeholder", Behavior, n => n is InputNode),
        D("Minimum", Scale, HasRange), D("Maximum", Scale, HasRange), D("Step", Scale, HasStep),
        D("Decimals", Scale, n => n is InputNode { InputKind: InputKind.NumericInput } or NeedleGaugeNode),
        D("Unit", Values, n => n is TextNode or GaugeNode or ProgressNode or NeedleGaugeNode or InputNode { InputKind: InputKind.NumericInput }),
        D("InitialValue", Values, n => n is InputNode),
        D("MaxLength", Behavior, n => n is InputNode { InputKind: InputKind.TextInput or InputKind.PasswordInput }),
        D("Multiline", Behavior, n => n is InputNode { InputKind: InputKind.TextInput }),
        D("Pattern", Behavior, n => n is InputNode { InputKind: InputKind.TextInput }),
        D("MaskCharacter", Behavior, n => n is InputNode { InputKind: InputKind.PasswordInput }),
        D("ShowRevealButton", Behavior, n => n is InputNode { InputKind: InputKind.PasswordInput }),
        D("ClearAfterWrite", Behavior, n => n is InputNode { InputKind: InputKind.PasswordInput }),
        D("AllowInput", Behavior, n => n is InputNode { InputKind: InputKind.NumericInput }),
        D("ReadOnly", Behavior, n => n is InputNode { InputKind: not InputKind.NumericInput } or ChoiceNode or SliderNode or RangeSliderNode),
        D("ShowButtons", Appearance, n => n is InputNode { InputKind: InputKind.NumericInput, AllowInput: true }),
        D("DisableManualInput", Behavior, n => n is InputNode { InputKind: InputKind.NumericInput, AllowInput: true }),
        D("DisableMouseWheel", Behavior, n => n is InputNode { InputKind: InputKind.NumericInput, AllowInput: true }),
        D("WriteTrigger", Behavior, n => n is InputNode input && (input.InputKind != InputKind.NumericInput || input.AllowInput)),
        D("ConfirmWrite", Behavior, HasConfirmWrite),
        D("Text", General, n => n is LampNode or ButtonNode or TextNode or ChoiceNode { ChoiceKind: not ChoiceKind.ComboBox }),
        D("ActionType", Behavior, n => n is ButtonNode b && HasLegacyButtonAction(b)),
        D("OnText", States, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ToggleButton } or DiscreteIndicatorNode),
        D("OffText", States, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ToggleButton } or DiscreteIndicatorNode),
        D("NoDataText", States, n => n is DiscreteIndicatorNode or MultiStateIndicatorNode),
        D("OnColor", States, n => n is DiscreteIndicatorNode),
        D("OffColor", States, n => n is DiscreteIndicatorNode),
        D("NoDataColor", States, n => n is DiscreteIndicatorNode or MultiStateIndicatorNode),
        D("States", States, n => n is ButtonNode or MultiStateIndicatorNode),
        D("OnValue", States, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ToggleButton or ChoiceKind.CheckBox }),
        D("OffValue", States, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ToggleButton or ChoiceKind.CheckBox }),
        D("SelectedValue", States, n => n is ChoiceNode { ChoiceKind: ChoiceKind.RadioButton }),
        D("GroupName", Behavior, n => n is ChoiceNode { ChoiceKind: ChoiceKind.RadioButton }),
        D("Options", Values, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ComboBox }),
        D("AllowIndeterminate", Behavior, n => n is ChoiceNode { ChoiceKind: ChoiceKind.CheckBox }),
        D("Inverted", Behavior, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ToggleButton or ChoiceKind.CheckBox } or DiscreteIndicatorNode),
        D("AllowEmpty", Behavior, n => n is ChoiceNode { ChoiceKind: ChoiceKind.ComboBox }),
        D("ActiveFill", States, n => n is ChoiceNode or SliderNode or RangeSliderNode),
        D("TemporalSource", "Source", Relations, n => n is TemporalNode),
        D("Editable", Behavior, n => n is TemporalNode),
        D("ClockDisplayMode", Values, n => n is TemporalNode { TemporalKind: TemporalKind.Clock }),
        D("DateFormat", Values, n => n is TemporalNode { TemporalKind: TemporalKind.Clock or TemporalKind.DateTime }),
        D("TimeFormat", Values, n => n is TemporalNode { TemporalKind: TemporalKind.Clock or TemporalKind.DateTime or TemporalKind.Time }),
        D("Format", Values, n => n is TemporalNode),
        D("TimeZoneId", Relations, n => n is TemporalNode { TemporalKind: not TemporalKind.Interval }),
        D("ShowSeconds", Behavior, n => n is TemporalNode { TemporalKind: not TemporalKind.Interval }),
        D("BlinkSeparator", Behavior, n => n is TemporalNode { TemporalKind: TemporalKind.Clock or TemporalKind.Time }),
        D("StepSeconds", Scale, n => n is TemporalNode { TemporalKind: not TemporalKind.Clock }),
        D("DurationUnit", Values, n => n is TemporalNode { TemporalKind: TemporalKind.Interval }),
        D("AllowNegative", Behavior, n => n is TemporalNode { TemporalKind: TemporalKind.Interval }),
        D("Orientation", Geometry, n => n is SliderNode or RangeSliderNode or ProgressNode),
        D("Reversed", Behavior, n => n is SliderNode or RangeSliderNode or ProgressNode),
        D("ShowTicks", Appearance, n => n is SliderNode),
        D("ShowValue", Appearance, n => n is SliderNode or RangeSliderNode or ProgressNode or NeedleGaugeNode),
        D("ContinuousWrite", Behavior, n => n is SliderNode or RangeSliderNode),
        D("LowerBinding", Relations, n => n is RangeSliderNode),
        D("LowerCommand", Relations, n => n is RangeSliderNode),
        D("UpperBinding", Relations, n => n is RangeSliderNode),
        D("UpperCommand", Relations, n => n is RangeSliderNode),
        D("MinimumSpan", Scale, n => n is RangeSliderNode),
        D("AllowCross", Behavior, n => n is RangeSliderNode),
        D("Precision", Scale, n => n is RangeSliderNode),
        D("ThumbFill", Appearance, n => n is SliderNode or RangeSliderNode),
        D("ThumbWidth", Appearance, n => n is SliderNode or RangeSliderNode),
        D("ThumbCornerRadius", Appearance, n => n is SliderNode or RangeSliderNode),
        D("ThumbStrokeWidth", BorderLine, n => n is SliderNode or RangeSliderNode),
        D("ThumbStroke", BorderLine, n => n is SliderNode or RangeSliderNode),
        D("ShowPercent", Appearance, n => n is ProgressNode),
        D("ThresholdMode", States, n => n is ProgressNode),
        D("WarningThreshold", Scale, n => n is NeedleGaugeNode or ProgressNode { ThresholdMode: ProgressThresholdMode.Rising }),
        D("AlarmThreshold", Scale, n => n is NeedleGaugeNode or ProgressNode { ThresholdMode: ProgressThresholdMode.Rising }),
        D("LowerAlarmThreshold", "WarningThreshold", Scale, n => n is ProgressNode { ThresholdMode: ProgressThresholdMode.LowerUpper }),
        D("UpperAlarmThreshold", "AlarmThreshold", Scale, n => n is ProgressNode { ThresholdMode: ProgressThresholdMode.LowerUpper }),
        D("NormalColor", States, n => n is ProgressNode or EventIndicatorNode),
        D("WarningColor", States, n => n is EventIndicatorNode or ProgressNode { ThresholdMode: ProgressThresholdMode.Rising }),
        D("AlarmColor", States, n => n is EventIndicatorNode or ProgressNode { ThresholdMode: ProgressThresholdMode.Rising }),
        D("LowerAlarmColor", "WarningColor", States, n => n is ProgressNode { ThresholdMode: ProgressThresholdMode.LowerUpper }),
        D("UpperAlarmColor", "AlarmColor", States, n => n is ProgressNode { ThresholdMode: ProgressThresholdMode.LowerUpper }),
        D("ShowScale", Appearance, n => n is ProgressNode),
        D("ScalePlacement", Scale, n => n is ProgressNode { ShowScale: true }),
        D("GaugeStyle", Appearance, n => n is NeedleGaugeNode),
        D("StartAngle", Scale, n => n is NeedleGaugeNode),
        D("EndAngle", Scale, n => n is NeedleGaugeNode),
        D("MajorDivisions", Scale, n => n is NeedleGaugeNode or ProgressNode { ShowScale: true }),
        D("MinorDivisions", Scale, n => n is NeedleGaugeNode or ProgressNode { ShowScale: true }),
        D("ShowScaleLabels", Appearance, n => n is NeedleGaugeNode or ProgressNode { ShowScale: true }),
        D("ScaleColor", Appearance, n => n is NeedleGaugeNode or ProgressNode { ShowScale: true }),
        D("NormalColor", States, n => n is NeedleGaugeNode),
        D("WarningColor", States, n => n is NeedleGaugeNode),
        D("AlarmColor", States, n => n is NeedleGaugeNode),
        D("ThresholdDisplay", States, n => n is NeedleGaugeNode),
        D("DampingMilliseconds", Behavior, n => n is NeedleGaugeNode),
        D("AlarmZones", States, n => n is NeedleGaugeNode { GaugeStyle: NeedleGaugeStyle.Alarm }),
        D("ValueFormat", Values, n => n is ColorPickerNode),
        D("AllowAlpha", Behavior, n => n is ColorPickerNode),
        D("Palette", Values, n => n is ColorPickerNode),
        D("ShowCode", Appearance, n => n is ColorPickerNode),
        D("EventSource", "Source", Relations, n => n is EventIndicatorNode),
        D("Filter", Relations, n => n is EventIndicatorNode),
        D("JournalId", Relations, n => n is EventIndicatorNode),
        D("ObjectFilter", Relations, n => n is EventIndicatorNode),
        D("RefreshIntervalMs", Behavior, n => n is EventIndicatorNode),
        D("Conditions", Values, n => n is EventIndicatorNode),
        D("ShowCount", Appearance, n => n is EventIndicatorNode),
        D("BlinkOnNew", Behavior, n => n is EventIndicatorNode),
        D("ClickAction", Behavior, n => n is EventIndicatorNode),
        D("ActionTarget", Behavior, n => n is EventIndicatorNode or ButtonNode { ActionType: ButtonActionType.NavigateScreen or ButtonActionType.OpenFaceplate })
    };

    /// <summary>Shows only the properties the whole selection shares, keeping the canonical order.</summary>
    public static IReadOnlyList<NodePropertyDescriptor> Common(IEnumerable<SceneNode> nodes)
    {
        // Materialised once because the All call below walks the selection again for every
        // descriptor. If the caller passes a lazy query, it would otherwise be re-evaluated each
        // time.
        var selected = nodes.ToArray();
        // All returns true on an empty sequence, so without this check an empty selection would
        // list every descriptor; instead it lists none. With a TextNode and an ImageNode selected,
        // AssetId drops out because its predicate fails for the TextNode, while Name stays if both
        // types expose a public Name.
        return selected.Length == 0
            ? Array.Empty<NodePropertyDescriptor>()
            : Items.Where(item => selected.All(item.Applies)).ToArray();
    }

    /// <summary>Translates the property group names into the chosen interface language without changing their ids.</summary>
    public static string CategoryName(string category) => LocalizationService.CurrentLanguage == "ru-RU"
        ? category switch
        {
            General => "Общие",
            Values => "Значения",
            Appearance => "Внешний вид",
            Layout => "Расположение",
            BorderLine => "Рамка / линия",
            Relations => "Отношения",
            Text => "Текст",
            Transform => "Трансформация",
            Keyboard => "Клавиатура",
            Screen => "Экран",
            Behavior => "Поведение",
            Scale => "Шкала",
            Geometry => "Геометрия",
            States => "Состояния",
            _ => category
        }
        : category switch
        {
            BorderLine => "Border / Line",
            Transform => "Transformation",
            _ => category
        };

    /// <summary>Returns the property's display name in the chosen interface language.</summary>
    public static string PropertyName(string name)
    {
        // Any language value other than exactly "ru-RU" takes the English path, including other
        // Russian culture spellings.
        var ru = LocalizationService.CurrentLanguage == "ru-RU";
        // English opacity labels get a ", %" suffix that Split alone would not produce. In Russian
        // these names skip this block and come from RussianNames, which carries its own suffixes.
        if (!ru && name == "Opacity") return "Whole object opacity, %";
        if (!ru && name == "DisabledOpacity") return "Disabled opacity, %";
        if (!ru && name == "FillOpacity") return "Fill opacity, %";
        // The English label says "Border" although the key says stroke. The Russian table keeps
        // the contour wording for the same key.
        if (!ru && name == "StrokeOpacity") return "Border opacity, %";
        if (!ru && name == "TextOpacity") return "Text opacity, %";
        // Tag reference fields get fixed wording in both languages. This switch runs before
        // RussianNames, so its text takes precedence over that table's entries for Binding,
        // Command and the four Lower/Upper names. Any other name goes to RussianNames in Russian,
        // falling back to Split when the key is absent, or straight to Split in English:
        // "ShowFocusOutline" becomes "Show Focus Outline".
        return (name switch
        {
            "Binding" => ru ? "Источник значения" : "Value source",
            "Command" => ru ? "Запись значения" : "Write value to",
            "LowerBinding" => ru ? "Источник нижнего значения" : "Lower value source",
            "LowerCommand" => ru ? "Запись нижнего значения" : "Write lower value to",
            "UpperBinding" => ru ? "Источник верхнего значения" : "Upper value source",
            "UpperCommand" => ru ? "Запись верхнего значения" : "Write upper value to",
            _ => null
        })
            ?? (ru
                ? (RussianNames.TryGetValue(name, out var russian) ? russian : Split(name))
                : Split(name));
    }

    /// <summary>Returns a readable name for an enumeration value of the project's canonical format.</summary>
    public static string OptionName(string propertyName, string value) => LocalizationService.CurrentLanguage == "ru-RU"
        ? (RussianOptionNames.TryGetValue(propertyName + ":" + value, out var scoped)
            ? scoped
            : RussianOptionNames.TryGetValue(value, out var generic) ? generic : Split(value))
        : Split(value);

    /// <summary>Tells whether the project describes the property as a colour.</summary>
    public static bool IsColor(string propertyName) => propertyName is
        "Fill" or "Stroke" or "TextColor" or "ThumbFill" or "ActiveFill" or "AlarmColor" or "BlinkColor"
        or "ScaleColor" or "NormalColor" or "NeedleColor" or "ShadowColor" or "ThumbStroke" or "NoDataColor"
        or "WarningColor" or "OnColor" or "OffColor";

    /// <summary>Tells the property that sets the font family.</summary>
    public static bool IsFont(string propertyName) => propertyName == "FontFamily";

    /// <summary>Tells the fields that must hold the id of an image from the project's assets.</summary>
    public static bool IsAssetReference(string propertyName) => propertyName is
        "AssetId" or "NormalImageAssetId" or "NoDataImageAssetId" or "PressedImageAssetId" or "DisabledImageAssetId" or "OnImageAssetId" or "OffImageAssetId";

    /// <summary>Tells the property holding the dictionary of state images.</summary>
    public static bool IsStateImageMap(string propertyName) => propertyName == "StateImages";

    /// <summary>Tells the fields that must hold a full tag id, not free text.</summary>
    public static bool IsTagReference(string propertyName) => propertyName is
        "Binding" or "Command" or "LowerBinding" or "LowerCommand" or "UpperBinding" or "UpperCommand" or "BlinkBinding"
        or "FillBinding" or "StrokeBinding" or "TextColorBinding" or "VisibleBinding" or "EnabledBinding";

    /// <summary>Keeps compatibility with older screens, where each flag had a tag of its own.</summary>
    public static bool IsLegacyDynamicBinding(string propertyName) => propertyName is
        "FillBinding" or "StrokeBinding" or "TextColorBinding" or "VisibleBinding" or "EnabledBinding" or "BlinkBinding";

    /// <summary>
    /// Maps a field to a dynamic binding target. Limits and thresholds are allowed
    /// only when every selected element is a progress indicator.
    /// </summary>
    public static string? DynamicBindingTarget(string propertyName, IReadOnlyList<SceneNode>? nodes = null)
    {
        // Guards the indexing below, which needs at least one character. Blank names simply have
        // no binding target.
        if (string.IsNullOrWhiteSpace(propertyName)) return null;
        // Mapped by hand because the generic rule below would yield "borderEnabled". The border
        // toggle of text nodes binds to the same strokeEnabled target as StrokeEnabled on other
        // nodes.
        if (propertyName == "BorderEnabled") return "strokeEnabled";

        // Lower-cases only the first character, using the invariant culture so the result does not
        // depend on the user's locale. "FillEnabled" gives "fillEnabled", and a one-letter name
        // such as "X" gives "x", since the range after index 0 is empty.
        var target = char.ToLowerInvariant(propertyName[0]) + propertyName[1..];
        // Limit and threshold targets need a non-empty selection made only of ProgressNode items,
        // and a null list counts as no selection. A ProgressNode plus a NeedleGaugeNode, or a call
        // without nodes, gives null for "Maximum", even though the catalogue shows Maximum for
        // needle gauges.
        if (target is "minimum" or "maximum" or "warningThreshold" or "alarmThreshold" &&
            (nodes is not { Count: > 0 } || nodes.Any(node => node is not ProgressNode)))
        {
            // Null tells the caller the field offers no dynamic binding for this selection.
            return null;
        }

        // Every remaining candidate, including limits that passed the progress check, is returned
        // only when PropertyBindingSemantics accepts it. Anything else yields null.
        return PropertyBindingSemantics.IsSupportedTarget(target) ? target : null;
    }

    /// <summary>Tells the fields that need a writable tag.</summary>
    public static bool RequiresWritableTag(string propertyName) => propertyName is
        "Command" or "LowerCommand" or "UpperCommand";

    /// <summary>Tells the properties that belong to actions, events and value writes.</summary>
    public static bool IsEventProperty(string propertyName) => propertyName is
        "ClickAction" or "ActionType" or "BlinkOnNew" or "ActionTarget" or "WriteTrigger" or "ConfirmWrite" or "ClearAfterWrite" or "ContinuousWrite" or "RefreshIntervalMs";

    /// <summary>
    /// Common case: the key equals the property name. With no predicate given, the entry applies to
    /// any node whose type exposes a public property of that name, checked by reflection on every
    /// evaluation.
    /// </summary>
    private static NodePropertyDescriptor D(string property, string category, Func<SceneNode, bool>? applies = null)
        => new(property, property, category, applies ?? (node => HasProperty(node, property)));

    /// <summary>
    /// Used where the displayed key differs from the backing property, for example TemporalSource
    /// and EventSource, which are both backed by Source. The predicate is mandatory in this
    /// overload, so no reflection fallback is built.
    /// </summary>
    private static NodePropertyDescriptor D(string key, string property, string category, Func<SceneNode, bool> applies)
        => new(key, property, category, applies);

    /// <summary>
    /// Type.GetProperty matches public properties by exact, case-sensitive name, including
    /// inherited ones. Common calls this once per selected node for every descriptor built without
    /// a predicate.
    /// </summary>
    private static bool HasProperty(SceneNode node, string name)
        => node.GetType().GetProperty(name) != null || typeof(SceneNode).GetProperty(name) != null;

    /// <summary>
    /// Decides the Binding field. Every listed type qualifies except an InputNode of kind
    /// PasswordInput, so a password box never shows a read tag. The two patterns are joined with
    /// ||, so matching either group is enough.
    /// </summary>
    private static bool HasBinding(SceneNode node) => node is GaugeNode or LampNode or ButtonNode or TextNode or DiscreteIndicatorNode or MultiStateIndicatorNode
                                                      || node is InputNode { InputKind: not InputKind.PasswordInput } or ChoiceNode or TemporalNode or SliderNode or ProgressNode or NeedleGaugeNode or ColorPickerNode;

    /// <summary>
    /// Decides the Command field. A ButtonNode shows it only when its ActionType is WriteTag. An
    /// InputNode shows it unless it is a numeric input with AllowInput off. The listed choice,
    /// temporal, slider and colour picker nodes always show it. RangeSliderNode is not listed and
    /// uses LowerCommand and UpperCommand instead.
    /// </summary>
    private static bool HasCommand(SceneNode node) => node switch
    {
        ButtonNode b => b.ActionType == ButtonActionType.WriteTag,
        InputNode i => i.InputKind != InputKind.NumericInput || i.AllowInput,
        ChoiceNode or TemporalNode or SliderNode or ColorPickerNode => true,
        _ => false
    };

    /// <summary>
    /// ActionType is shown only for buttons whose action is not None, so a button at None shows no
    /// action type in this panel.
    /// </summary>
    private static bool HasLegacyButtonAction(ButtonNode button) => button.ActionType != ButtonActionType.None;

    /// <summary>
    /// Shared by Minimum and Maximum, so both appear and disappear together. Step uses the narrower
    /// HasStep, which leaves out GaugeNode, ProgressNode and NeedleGaugeNode.
    /// </summary>
    private static bool HasRange(SceneNode node) => node is GaugeNode or SliderNode or RangeSliderNode or ProgressNode or NeedleGaugeNode or InputNode { InputKind: InputKind.NumericInput };

    /// <summary>
    /// The six Start/End endpoint fields apply only to vector graphics drawn as an open line. Arrow
    /// kinds use the ArrowHead and ArrowAt fields instead.
    /// </summary>
    private static bool HasLineEndpoints(SceneNode node) => node is VectorGraphicNode
    {
        // Property pattern on GraphicKind. Any other kind, or a node that is not a
        // VectorGraphicNode, yields false.
        GraphicKind: VectorGraphicKind.Line or VectorGraphicKind.Polyline or VectorGraphicKind.BezierPath
    };

    /// <summary>
    /// Only numeric controls that a user drags or types into get Step. Text and password inputs do
    /// not.
    /// </summary>
    private static bool HasStep(SceneNode node) => node is SliderNode or RangeSliderNode or InputNode { InputKind: InputKind.NumericInput };

    /// <summary>
    /// Applies the same InputNode rule as HasCommand, but ButtonNode and SliderNode are not listed.
    /// A slider can therefore have a write tag without showing a ConfirmWrite field.
    /// </summary>
    private static bool HasConfirmWrite(SceneNode node) => node switch
    {
        ChoiceNode or TemporalNode or ColorPickerNode => true,
        InputNode i => i.InputKind != InputKind.NumericInput || i.AllowInput,
        _ => false
    };

    /// <summary>
    /// Inserts a space before each capital letter except a capital at the start:
    /// "HorizontalTextAlignment" becomes "Horizontal Text Alignment" and "ZIndex" becomes "Z
    /// Index". Consecutive capitals are split one by one, and digits and lower-case letters are
    /// left as they are.
    /// </summary>
    private static string Split(string value) => Regex.Replace(value, "(?<!^)([A-Z])", " $1");

    /// <summary>
    /// Russian display names keyed by descriptor key or property name, with ordinal, case-sensitive
    /// matching. A missing key is not an error; PropertyName shows the English Split form instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RussianNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["FillEnabled"] = "Показывать заливку",
        ["FillOpacity"] = "Непрозрачность заливки, %",
        ["StrokeEnabled"] = "Показывать контур",
        ["StrokeOpacity"] = "Непрозрачность контура, %",
        ["TextOpacity"] = "Непрозрачность текста, %",
        ["ThresholdDisplay"] = "Отображение границ",
        ["ThresholdMode"] = "Режим порогов",
        ["LowerAlarmThreshold"] = "Нижний предел",
        ["UpperAlarmThreshold"] = "Верхний предел",
        ["LowerAlarmColor"] = "Цвет нижней тревоги",
        ["UpperAlarmColor"] = "Цвет верхней тревоги",
        ["ShowScale"] = "Показывать шкалу",
        ["ScalePlacement"] = "Расположение шкалы",
        ["FillBinding"] = "Тег цвета заливки",
        ["StrokeBinding"] = "Тег цвета линии",
        ["TextColorBinding"] = "Тег цвета текста",
        ["VisibleBinding"] = "Тег видимости",
        ["EnabledBinding"] = "Тег активности",
        ["BlinkBinding"] = "Тег мигания",
        ["AlarmZones"] = "Аварийные зоны",

        ["Name"] = "Имя",
        ["Description"] = "Описание",
        ["Comment"] = "Комментарий",
        ["Tags"] = "Метки",
        ["LayerId"] = "Слой",
        ["Visible"] = "Видимость",
        ["Locked"] = "Блокировка",
        ["ZIndex"] = "Порядок Z",
        ["Rotation"] = "Поворот",
        ["ScaleX"] = "Масштаб X",
        ["ScaleY"] = "Масштаб Y",
        ["Opacity"] = "Непрозрачность всего объекта, %",
        ["Fill"] = "Заливка",
        ["Stroke"] = "Цвет линии",
        ["StrokeWidth"] = "Толщина линии",
        ["LineStyle"] = "Стиль линии",
        ["Blink"] = "Мигание",
        ["ShadowSize"] = "Размер тени",
        ["ShadowColor"] = "Цвет тени",
        ["Cursor"] = "Вид курсора",
        ["StrokeDash"] = "Штрих линии",
        ["CornerRadius"] = "Скругление",
        ["FontFamily"] = "Шрифт",
        ["FontSize"] = "Размер шрифта",
        ["BorderEnabled"] = "Показывать рамку",
        ["TextOverflow"] = "Переполнение текста",
        ["MarqueeSpeed"] = "Скорость бегущей строки",
        ["MarqueeDelay"] = "Задержка бегущей строки",
        ["MarqueeDirection"] = "Направление бегущей строки",
        ["BlinkScope"] = "Область мигания",
        ["BlinkColor"] = "Цвет мигания",
        ["BlinkDurationMs"] = "Период мигания, мс",
        ["DisabledOpacity"] = "Непрозрачность отключённого, %",
        ["FontBold"] = "Жирный",
        ["FontItalic"] = "Курсив",
        ["TextUnderline"] = "Подчеркнутый",
        ["HorizontalTextAlignment"] = "Выравнивание по горизонтали",
        ["VerticalTextAlignment"] = "Выравнивание по вертикали",
        ["TextColor"] = "Цвет текста",
        ["ToolTip"] = "Подсказка",
        ["Enabled"] = "Активность",
        ["AssetId"] = "Изображение",
        ["Stretch"] = "Размещение изображения",
        ["ImageStretch"] = "Размещение изображения",
        ["NormalImageAssetId"] = "Обычное изображение",
        ["PressedImageAssetId"] = "Изображение при нажатии",
        ["DisabledImageAssetId"] = "Изображение отключённой кнопки",
        ["OnImageAssetId"] = "Изображение состояния 1",
        ["OffImageAssetId"] = "Изображение состояния 0",
        ["NoDataImageAssetId"] = "Изображение без данных",
        ["StateImages"] = "Изображения состояний (значение=ресурс)",
        ["TabIndex"] = "Клавиатурный индекс",
        ["IsTabStop"] = "Участвует в TAB-переходе",
        ["ShowFocusOutline"] = "Показывать рамку фокуса",
        ["Points"] = "Точки",
        ["Closed"] = "Замкнутый",
        ["Smooth"] = "Сглаживание",
        ["LineCap"] = "Окончание линии",
        ["LineJoin"] = "Соединение линий",
        ["ArcStartAngle"] = "Начальный угол дуги",
        ["ArcEndAngle"] = "Конечный угол дуги",
        ["ArmThickness"] = "Толщина плеч",
        ["ArrowHeadLength"] = "Длина наконечника",
        ["ArrowHeadWidth"] = "Ширина наконечника",
        ["ArrowAtStart"] = "Стрелка в начале",
        ["ArrowAtEnd"] = "Стрелка в конце",
        ["Binding"] = "Тег чтения",
        ["Command"] = "Тег записи",
        ["StartEndpointShape"] = "Форма в начале",
        ["StartEndpointSize"] = "Размер в начале",
        ["StartEndpointDirection"] = "Направление в начале",
        ["EndEndpointShape"] = "Форма в конце",
        ["EndEndpointSize"] = "Размер в конце",
        ["EndEndpointDirection"] = "Направление в конце",
        ["Placeholder"] = "Подсказка ввода",
        ["InitialValue"] = "Начальное значение",
        ["Minimum"] = "Минимум",
        ["Maximum"] = "Максимум",
        ["Step"] = "Шаг",
        ["Decimals"] = "Знаки после запятой",
        ["Unit"] = "Единица",
        ["MaxLength"] = "Максимальная длина",
        ["Multiline"] = "Несколько строк",
        ["Pattern"] = "Шаблон проверки",
        ["MaskCharacter"] = "Символ маски",
        ["ShowRevealButton"] = "Кнопка показа",
        ["ClearAfterWrite"] = "Очищать после записи",
        ["AllowInput"] = "Разрешить ввод",
        ["ReadOnly"] = "Только чтение",
        ["ShowButtons"] = "Показывать кнопки",
        ["DisableManualInput"] = "Запрет ручного ввода",
        ["DisableMouseWheel"] = "Запрет ввода колесом",
        ["WriteTrigger"] = "Момент записи",
        ["ConfirmWrite"] = "Подтверждать запись",
        ["Text"] = "Текст",
        ["OnText"] = "Текст включено",
        ["OffText"] = "Текст выключено",
        ["OnValue"] = "Значение включено",
        ["OffValue"] = "Значение выключено",
        ["SelectedValue"] = "Значение выбора",
        ["GroupName"] = "Группа",
        ["Options"] = "Варианты",
        ["AllowIndeterminate"] = "Три состояния",
        ["Inverted"] = "Инверсия",
        ["AllowEmpty"] = "Разрешить пустое",
        ["ActiveFill"] = "Активный цвет",
        ["Source"] = "Источник",
        ["Editable"] = "Разрешить ввод",
        ["ClockDisplayMode"] = "Тип отображения",
        ["DateFormat"] = "Формат даты",
        ["TimeFormat"] = "Формат времени",
        ["Format"] = "Формат",
        ["TimeZoneId"] = "Часовой пояс",
        ["ShowSeconds"] = "Показывать секунды",
        ["BlinkSeparator"] = "Мигающий разделитель",
        ["StepSeconds"] = "Шаг секунд",
        ["DurationUnit"] = "Единица интервала",
        ["AllowNegative"] = "Разрешить отрицательное",
        ["Orientation"] = "Ориентация",
        ["Reversed"] = "Обратное направление",
        ["ShowTicks"] = "Показывать деления",
        ["ShowValue"] = "Показывать значение",
        ["ContinuousWrite"] = "Непрерывная запись",
        ["LowerBinding"] = "Нижний тег чтения",
        ["LowerCommand"] = "Нижний тег записи",
        ["UpperBinding"] = "Верхний тег чтения",
        ["UpperCommand"] = "Верхний тег записи",
        ["MinimumSpan"] = "Минимальный диапазон",
        ["AllowCross"] = "Разрешить пересечение",
        ["ShowPercent"] = "Показывать проценты",
        ["WarningThreshold"] = "Порог предупреждения",
        ["Precision"] = "Точность",
        ["ThumbFill"] = "Цвет ползунка",
        ["ThumbWidth"] = "Ширина ползунка",
        ["ThumbCornerRadius"] = "Скругление ползунка",
        ["ThumbStrokeWidth"] = "Толщина рамки ползунка",
        ["ThumbStroke"] = "Цвет рамки ползунка",
        ["AlarmThreshold"] = "Порог аварии",
        ["NormalColor"] = "Нормальный цвет",
        ["WarningColor"] = "Цвет предупреждения",
        ["AlarmColor"] = "Цвет аварии",
        ["GaugeStyle"] = "Стиль прибора",
        ["StartAngle"] = "Начальный угол",
        ["EndAngle"] = "Конечный угол",
        ["MajorDivisions"] = "Основные деления",
        ["MinorDivisions"] = "Дополнительные деления",
        ["ShowScaleLabels"] = "Подписывать значения",
        ["ScaleColor"] = "Цвет шкалы",
        ["NeedleColor"] = "Цвет стрелки",
        ["DampingMilliseconds"] = "Демпфирование, мс",
        ["ValueFormat"] = "Формат значения",
        ["EmptyText"] = "Текст пустого значения",
        ["BadQualityText"] = "Текст плохого качества",
        ["NoDataText"] = "Текст при отсутствии данных",
        ["OnColor"] = "Цвет включённого состояния",
        ["OffColor"] = "Цвет выключенного состояния",
        ["NoDataColor"] = "Цвет при отсутствии данных",
        ["States"] = "Состояния",
        ["AllowAlpha"] = "Разрешить прозрачность",
        ["Palette"] = "Палитра",
        ["ShowCode"] = "Показывать код",
        ["Filter"] = "Фильтр",
        ["JournalId"] = "Журнал",
        ["ObjectFilter"] = "Объект",
        ["RefreshIntervalMs"] = "Период обновления, мс",
        ["Conditions"] = "Типы событий",
        ["ShowCount"] = "Показывать количество",
        ["BlinkOnNew"] = "Мигать при событии",
        ["ClickAction"] = "Действие по нажатию",
        ["ActionType"] = "Тип действия",
        ["ActionTarget"] = "Цель действия"
    };

    /// <summary>
    /// Keys are either "Property:Value" or a bare value, and OptionName tries the scoped form
    /// first. OptionName("ScalePlacement", "Start") hits the scoped entry. OptionName("LineStyle",
    /// "Dashed") misses it and uses the bare "Dashed" entry. An unknown value such as "OnChange"
    /// ends up as "On Change". The table is separate from RussianNames, so "Fill" as an option
    /// value and "Fill" as a property name get different text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RussianOptionNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // Scoped keys are required because "None" means different things in different lists.
        ["ThresholdDisplay:None"] = "Нет",
        ["ThresholdDisplay:Markers"] = "Только метки",
        ["ThresholdDisplay:Band"] = "Цветная шкала",
        ["ThresholdDisplay:Sectors"] = "Цветные сектора",
        ["ThresholdMode:Rising"] = "Предупреждение и авария сверху",
        ["ThresholdMode:LowerUpper"] = "Нижняя и верхняя границы",
        ["StartEndpointShape:None"] = "Нет",
        ["EndEndpointShape:None"] = "Нет",
        ["Circle"] = "Круг",
        ["Square"] = "Квадрат",
        ["Triangle"] = "Треугольник",
        ["Arrow"] = "Стрелка",
        ["Outward"] = "Наружу",
        ["Inward"] = "Внутрь",
        ["ScalePlacement:Start"] = "Слева / сверху",
        ["ScalePlacement:End"] = "Справа / снизу",
        ["BlinkScope:WholeElement"] = "Весь элемент",
        ["BlinkScope:Background"] = "Фон",
        ["BlinkScope:Border"] = "Рамка",
        ["BlinkScope:Text"] = "Текст",
        ["Solid"] = "Сплошная",
        ["Dashed"] = "Пунктирная",
        ["Dotted"] = "Точечная",
        ["None"] = "Нет",
        ["Left"] = "Слева",
        ["Center"] = "По центру",
        ["Right"] = "Справа",
        ["Top"] = "Сверху",
        ["Bottom"] = "Снизу",
        ["Ellipsis"] = "Многоточие",
        ["Clip"] = "Обрезать",
        ["Wrap"] = "Переносить строки",
        ["Marquee"] = "Бегущая строка",
        ["Visible"] = "Показывать полностью",
        ["Default"] = "Стандартный",
        ["Pointer"] = "Указатель",
        ["Crosshair"] = "Перекрестие",
        ["Move"] = "Перемещение",
        ["Text"] = "Текстовый",
        ["NotAllowed"] = "Запрещено",
        ["WriteTag"] = "Записать значение",
        ["NavigateScreen"] = "Перейти к экрану",
        ["OpenFaceplate"] = "Открыть фейсплейт",
        ["Enter"] = "При нажатии Enter",
        ["LostFocus"] = "При потере фокуса",
        ["Immediate"] = "Сразу",
        ["Release"] = "При отпускании",
        ["SystemLocal"] = "Системное местное время",
        ["Utc"] = "UTC",
        ["Tag"] = "Из тега",
        ["Date"] = "Дата",
        ["DateTime"] = "Дата и время",
        ["TimeDate"] = "Время и дата",
        ["Time"] = "Время",
        ["Milliseconds"] = "Миллисекунды",
        ["Seconds"] = "Секунды",
        ["Minutes"] = "Минуты",
        ["Horizontal"] = "Горизонтально",
        ["Vertical"] = "Вертикально",
        ["Arc"] = "Дуга",
        ["Circular"] = "Круговой",
        ["Alarm"] = "Аварийный",
        ["Uniform"] = "С сохранением пропорций",
        ["Fill"] = "Заполнить с обрезкой",
        ["Stretch"] = "Растянуть",
        ["Hex"] = "HEX",
        ["Rgb"] = "RGB",
        ["Argb"] = "ARGB",
        ["Integer"] = "Целое число",
        ["Active"] = "Активные",
        ["Unacknowledged"] = "Неквитированные"
    };
}
