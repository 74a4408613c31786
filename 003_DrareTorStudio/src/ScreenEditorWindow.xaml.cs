/*
 * A WPF dialog for editing one screen's properties and its parameter list. The constructor fills
 * the controls from an existing screen, or from a default screen built from the project style, and
 * it works on cloned parameters. The change handlers keep the gradient fields enabled and the
 * popup panel visible to match the checkbox and the selected kind. Accept_Click checks every text
 * input with the invariant-culture parsers below. If all inputs pass, it builds a new
 * ScreenDefinition in ResultScreen and sets DialogResult; if any fails, a warning appears and the
 * dialog stays open.
 */
using Microsoft.Win32;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrareTor.Studio;

public partial class ScreenEditorWindow : Window
{
    /// <summary>
    /// Used by Color_Click to offer the project palette in the color picker, and by the constructor
    /// to seed a new screen.
    /// </summary>
    private readonly ProjectStyleProfile? _projectStyle;
    /// <summary>
    /// No control edits this value, so it passes straight into ResultScreen.
    /// </summary>
    private readonly string? _folderId;

    /// <summary>
    /// Stays null unless Accept_Click succeeds, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    public ScreenDefinition? ResultScreen { get; private set; }

    /// <summary>
    /// Clones of the source parameters, bound to the grid. Grid edits change only these copies,
    /// never the caller's screen.
    /// </summary>
    public ObservableCollection<ScreenParameterDefinition> Parameters { get; }

    /// <summary>
    /// Edits the properties of <paramref name="screen"/>, or of a new screen built from the project style when it is null;
    /// <see cref="ResultScreen"/> holds the edited properties (no nodes) after OK.
    /// </summary>
    public ScreenEditorWindow(ScreenDefinition? screen, ProjectStyleProfile? projectStyle, string? folderId = null, string? generatedId = null)
    {
        _projectStyle = projectStyle;
        var source = screen ?? CreateDefaultScreen(generatedId, projectStyle);
        // A new screen goes into the folderId argument. An existing screen keeps its own folder,
        // and the argument is ignored.
        _folderId = screen is null ? folderId : screen.FolderId;
        Parameters = new ObservableCollection<ScreenParameterDefinition>(source.Parameters.Select(parameter => CloneParameter(parameter)));
        InitializeComponent();

        // Each option pairs an enum value with its enum name as the display text.
        KindBox.ItemsSource = Enum.GetValues<ScreenKind>().Select(kind => new ScreenKindOption(kind, kind.ToString())).ToArray();
        PopupPositionBox.ItemsSource = Enum.GetValues<PopupPosition>().Select(position => new PopupPositionOption(position, position.ToString())).ToArray();
        ParameterTypeColumn.ItemsSource = Enum.GetValues<HmiVariableType>();
        ParameterDirectionColumn.ItemsSource = Enum.GetValues<ScreenParameterDirection>();
        ParametersGrid.ItemsSource = Parameters;

        IdBox.Text = source.Id;
        // The Id can be typed only for a new screen; an existing screen's Id is shown read-only.
        IdBox.IsReadOnly = screen is not null;
        NameBox.Text = source.Name;
        DescriptionBox.Text = source.Description;
        KindBox.SelectedValue = source.Kind;
        WidthBox.Text = NullableNumber(source.DesignWidth);
        HeightBox.Text = NullableNumber(source.DesignHeight);
        GridBox.Text = NullableNumber(source.GridSize);
        BackgroundBox.Text = source.BackgroundColor;
        // The checkbox starts checked only when both ends are non-blank. A one-sided gradient
        // still shows its text but starts unchecked.
        UseGradientBox.IsChecked = !string.IsNullOrWhiteSpace(source.GradientStart) && !string.IsNullOrWhiteSpace(source.GradientEnd);
        GradientStartBox.Text = source.GradientStart ?? string.Empty;
        GradientEndBox.Text = source.GradientEnd ?? string.Empty;
        GradientAngleBox.Text = NullableNumber(source.GradientAngle);
        BorderColorBox.Text = source.BorderColor;
        BorderWidthBox.Text = NullableNumber(source.BorderWidth);
        CornerRadiusBox.Text = NullableNumber(source.CornerRadius);

        var options = source.PopupOptions;
        PopupTitleBox.Text = options.Title;
        PopupPositionBox.SelectedValue = options.Position;
        PopupXBox.Text = NullableNumber(options.InitialX);
        PopupYBox.Text = NullableNumber(options.InitialY);
        PopupMinWidthBox.Text = NullableNumber(options.MinWidth);
        PopupMinHeightBox.Text = NullableNumber(options.MinHeight);
        PopupMaxWidthBox.Text = NullableNumber(options.MaxWidth);
        PopupMaxHeightBox.Text = NullableNumber(options.MaxHeight);
        PopupOverlayColorBox.Text = options.OverlayColor;
        PopupOverlayOpacityBox.Text = NullableNumber(options.OverlayOpacity);
        PopupModalBox.IsChecked = options.Modal;
        PopupDraggableBox.IsChecked = options.Draggable;
        PopupResizableBox.IsChecked = options.Resizable;
        PopupCloseButtonBox.IsChecked = options.ShowCloseButton;
        PopupEscapeBox.IsChecked = options.CloseOnEscape;
        PopupOutsideBox.IsChecked = options.CloseOnOutsideClick;
        PopupCloseOnNavigateBox.IsChecked = options.CloseOnNavigate;
        PopupMultipleBox.IsChecked = options.AllowMultipleInstances;

        // These explicit calls set the initial enabled and visible state after all values are
        // loaded, whatever events fired while the controls were being filled.
        UpdateGradientMode();
        UpdateScreenKindMode();
    }

    private void GradientMode_Changed(object sender, RoutedEventArgs eventArgs) => UpdateGradientMode();

    private void Kind_Changed(object sender, SelectionChangedEventArgs eventArgs) => UpdateScreenKindMode();

    private void Color_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The button's Tag names the TextBox to fill. A missing or non-string Tag, or a name with
        // no matching TextBox, does nothing.
        if (sender is not Button { Tag: string boxName }
            || FindName(boxName) is not TextBox box)
            return;

        var dialog = new ColorPickerWindow(box.Text, _projectStyle?.Palette) { Owner = this };
        // Cancelling the picker leaves the box text unchanged.
        if (dialog.ShowDialog() == true)
            box.Text = dialog.SelectedColor;
    }

    private void UpdateGradientMode()
    {
        // The handler can run while the XAML is still loading, before this field is assigned, so a
        // null field means the controls are not ready yet.
        if (GradientStartBox is null)
            return;
        var enabled = UseGradientBox.IsChecked == true;
        GradientStartBox.IsEnabled = GradientEndBox.IsEnabled = GradientAngleBox.IsEnabled = enabled;
    }

    private void UpdateScreenKindMode()
    {
        if (PopupSettingsPanel is null)
            return;
        // With no selection, the kind counts as Standard, the same fallback Accept_Click uses.
        var kind = KindBox.SelectedValue is ScreenKind selectedKind ? selectedKind : ScreenKind.Standard;
        PopupSettingsPanel.Visibility = kind is ScreenKind.Popup or ScreenKind.Common
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Accept_Click(object sender, RoutedEventArgs eventArgs)
    {
        var kind = KindBox.SelectedValue is ScreenKind selectedKind ? selectedKind : ScreenKind.Standard;
        var floatingPopup = kind is ScreenKind.Popup or ScreenKind.Common;
        // All rules sit in one short-circuit condition. Popup fields are checked only for Popup or
        // Common kinds, so invalid text in the hidden panel does not block other kinds. The
        // gradient angle must be finite even when the gradient is off. The duplicate check runs
        // only after the blank check has passed, so Trim never sees a blank Id. Ids are compared
        // trimmed and ordinal: "a" and " a " collide, while "A" and "a" do not.
        if (string.IsNullOrWhiteSpace(IdBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text)
            || string.IsNullOrWhiteSpace(BackgroundBox.Text) || string.IsNullOrWhiteSpace(BorderColorBox.Text)
            || !TryPositive(WidthBox.Text, out var width) || !TryPositive(HeightBox.Text, out var height)
            || !TryPositive(GridBox.Text, out var grid)
            || !TryNonNegative(BorderWidthBox.Text, out var borderWidth)
            || !TryNonNegative(CornerRadiusBox.Text, out var cornerRadius)
            || !double.TryParse(GradientAngleBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var gradientAngle)
            || !double.IsFinite(gradientAngle) || (UseGradientBox.IsChecked == true
                && (string.IsNullOrWhiteSpace(GradientStartBox.Text) || string.IsNullOrWhiteSpace(GradientEndBox.Text)))
            || (floatingPopup && (!TryPositive(PopupMinWidthBox.Text, out _) || !TryPositive(PopupMinHeightBox.Text, out _)
                || !TryOptionalFinite(PopupXBox.Text, out _) || !TryOptionalFinite(PopupYBox.Text, out _)
                || !TryOptionalPositive(PopupMaxWidthBox.Text, out _) || !TryOptionalPositive(PopupMaxHeightBox.Text, out _)
                || !TryUnitInterval(PopupOverlayOpacityBox.Text, out _) || string.IsNullOrWhiteSpace(PopupOverlayColorBox.Text)))
            || Parameters.Any(parameter => string.IsNullOrWhiteSpace(parameter.Id)
                || string.IsNullOrWhiteSpace(parameter.Name))
            || Parameters.GroupBy(parameter => parameter.Id.Trim(), StringComparer.Ordinal)
                .Any(group => group.Count() > 1))
        {
            MessageBox.Show(LocalizationService.Get("ScreenEditorInvalid"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Because a fresh object is built, the screen passed in is never modified. The out values
        // are all assigned here, because reaching this line means every parse succeeded.
        ResultScreen = new ScreenDefinition(
            IdBox.Text.Trim(), NameBox.Text.Trim(), width, height)
        {
            Description = DescriptionBox.Text.Trim(),
            FolderId = _folderId, Kind = kind, GridSize = grid,
            BackgroundColor = BackgroundBox.Text.Trim(),
            GradientStart = UseGradientBox.IsChecked == true ? GradientStartBox.Text.Trim() : null,
            GradientEnd = UseGradientBox.IsChecked == true ? GradientEndBox.Text.Trim() : null,
            GradientAngle = gradientAngle,
            BorderColor = BorderColorBox.Text.Trim(), BorderWidth = borderWidth, CornerRadius = cornerRadius
        };
        // For other kinds, the popup options stay as the new ScreenDefinition created them, and
        // the popup controls are discarded.
        if (floatingPopup)
        {
            var options = ResultScreen.PopupOptions;
            options.Title = PopupTitleBox.Text.Trim();
            options.Modal = PopupModalBox.IsChecked == true;
            options.Draggable = PopupDraggableBox.IsChecked == true;
            options.Resizable = PopupResizableBox.IsChecked == true;
            options.ShowCloseButton = PopupCloseButtonBox.IsChecked == true;
            options.CloseOnEscape = PopupEscapeBox.IsChecked == true;
            options.CloseOnOutsideClick = PopupOutsideBox.IsChecked == true;
            options.CloseOnNavigate = PopupCloseOnNavigateBox.IsChecked == true;
            options.AllowMultipleInstances = PopupMultipleBox.IsChecked == true;
            options.Position = PopupPositionBox.SelectedValue is PopupPosition position ? position : PopupPosition.Center;
            // The return values are ignored because the validation above already accepted these
            // same texts.
            TryOptionalFinite(PopupXBox.Text, out var initialX);
            TryOptionalFinite(PopupYBox.Text, out var initialY);
            TryPositive(PopupMinWidthBox.Text, out var minimumWidth);
            TryPositive(PopupMinHeightBox.Text, out var minimumHeight);
            TryOptionalPositive(PopupMaxWidthBox.Text, out var maximumWidth);
            TryOptionalPositive(PopupMaxHeightBox.Text, out var maximumHeight);
            TryUnitInterval(PopupOverlayOpacityBox.Text, out var opacity);
            options.InitialX = initialX;
            options.InitialY = initialY;
            options.MinWidth = minimumWidth;
            options.MinHeight = minimumHeight;
            options.MaxWidth = maximumWidth;
            options.MaxHeight = maximumHeight;
            options.OverlayColor = PopupOverlayColorBox.Text.Trim();
            options.OverlayOpacity = opacity;
        }
        // The results receive trimmed clones, so later grid edits cannot reach ResultScreen.
        foreach (var parameter in Parameters)
            ResultScreen.Parameters.Add(CloneParameter(parameter, trim: true));
        DialogResult = true;
    }

    /// <summary>
    /// Parses with invariant culture and Float style: "1.5" passes, while "1,5", "0", "-2", "NaN"
    /// and "Infinity" all fail.
    /// </summary>
    private static bool TryPositive(string? text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value > 0;

    /// <summary>
    /// Like TryPositive, but zero is accepted, so a border width of "0" is valid.
    /// </summary>
    private static bool TryNonNegative(string? text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value >= 0;

    /// <summary>
    /// Accepts the closed range 0 to 1: "0" and "1" pass, "1.01" fails.
    /// </summary>
    private static bool TryUnitInterval(string? text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value is >= 0 and <= 1;

    /// <summary>
    /// A blank entry means "unset": the method returns true with null. Only non-blank text that
    /// fails to parse, or parses to a non-finite number, returns false.
    /// </summary>
    private static bool TryOptionalFinite(string? text, out double? value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            return true;
        }
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && double.IsFinite(parsed))
        {
            value = parsed;
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// "" gives true and null, and "200" gives true and 200. "-3" gives false, although the out
    /// value still holds -3.
    /// </summary>
    private static bool TryOptionalPositive(string? text, out double? value) =>
        TryOptionalFinite(text, out value) && value is null or > 0;

    /// <summary>
    /// Round-trip "R" format with invariant culture, so the text parses back to the same double
    /// through the parsers above. For example, 0.1 becomes "0.1", and null becomes an empty box.
    /// </summary>
    private static string NullableNumber(double? value) =>
        value?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// With trim off, the strings are copied as they are, for the editable copies. With trim on,
    /// Id, Name and Description are trimmed for the result.
    /// </summary>
    private static ScreenParameterDefinition CloneParameter(
        ScreenParameterDefinition source, bool trim = false) => new()
    {
        Id = trim ? source.Id.Trim() : source.Id,
        Name = trim ? source.Name.Trim() : source.Name,
        Description = trim ? source.Description.Trim() : source.Description,
        DataType = source.DataType, Direction = source.Direction,
        DefaultValue = source.DefaultValue, IsRequired = source.IsRequired
    };

    private sealed record ScreenKindOption(ScreenKind Value, string DisplayName);
    private sealed record PopupPositionOption(PopupPosition Value, string DisplayName);

    /// <summary>
    /// A null style falls back to a default ProjectStyleProfile. A null generatedId gets a new
    /// StableId with the "screen" prefix.
    /// </summary>
    private static ScreenDefinition CreateDefaultScreen(
        string? generatedId, ProjectStyleProfile? style)
    {
        style ??= new ProjectStyleProfile();
        return new ScreenDefinition(
            generatedId ?? StableId.New("screen"),
            LocalizationService.Get("NewScreenName"), style.ScreenWidth,
            style.ScreenHeight)
        {
            GridSize = style.GridSize,
            BackgroundColor = style.ScreenBackground,
            GradientStart = string.IsNullOrWhiteSpace(style.GradientStart)
                ? null : style.GradientStart,
            GradientEnd = string.IsNullOrWhiteSpace(style.GradientEnd)
                ? null : style.GradientEnd,
            GradientAngle = style.GradientAngle,
            BorderColor = style.ScreenBorderColor,
            BorderWidth = style.ScreenBorderWidth,
            CornerRadius = style.ScreenCornerRadius
        };
    }
}
