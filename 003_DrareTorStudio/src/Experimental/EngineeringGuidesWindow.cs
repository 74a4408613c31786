/*
 * Lists screen guides as editable rows (axis, coordinate, locked, visible, remove) and passes the
 * whole edited list to the caller's apply callback. Each row keeps its controls in a Row record
 * alongside the guide id, and _rows mirrors the panels in _list, so adding or removing a row
 * touches both. Apply reads the rows in display order, validates each one, and calls apply only if
 * every row passes. If the callback returns non-empty text, it is shown as an error and the window
 * stays open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.Experimental;

/// <summary>
/// In-island guide editor: edit, remove, or append axial screen-coordinate guides,
/// then hand the complete guide list to the caller.
/// </summary>
internal sealed class EngineeringGuidesWindow : IslandWindow
{
    /// <summary>
    /// The guide id is carried through unedited, so the caller can match results to existing
    /// guides; View is the row's panel, which is removed from _list on delete.
    /// </summary>
    private sealed record Row(
        string Id, ComboBox Axis, TextBox Coordinate, CheckBox Locked, CheckBox Visible, FrameworkElement View);

    private readonly List<Row> _rows = new();
    private readonly StackPanel _list = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };

    internal EngineeringGuidesWindow(
        Window owner, IReadOnlyList<ScreenGuideDefinition> guides, string? selected,
        Func<IReadOnlyList<ScreenGuideDefinition>, string?> apply)
    {
        Owner = owner;
        Title = LocalizationService.Get("EngineeringGuidesTitle");
        Width = 520; Height = 440; MinWidth = 460; MinHeight = 280;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(owner.Resources);
        var root = new DockPanel { Margin = new Thickness(14) };
        var header = new StackPanel();
        // Docking the status and buttons to the bottom before adding the scroll viewer lets the
        // viewer, as the last child, fill the remaining space.
        DockPanel.SetDock(header, Dock.Bottom);
        _status.SetResourceReference(Control.ForegroundProperty, "ErrorTextBrush");
        header.Children.Add(_status);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var add = new Button { Content = LocalizationService.Get("EngineeringAddGuide") };
        // New guides get a unique id of the form guide_ followed by 32 hex digits (the N format),
        // and start on the Y axis at 0, unlocked and visible.
        add.Click += (_, _) => Add(new ScreenGuideDefinition($"guide_{Guid.NewGuid():N}",
            ScreenGuideAxis.Y, 0, false, true));
        var save = new Button { Content = LocalizationService.Get("Apply") };
        save.Click += (_, _) =>
        {
            var result = new List<ScreenGuideDefinition>();
            foreach (var row in _rows)
            {
                // A row with no axis selected or an unparsable coordinate aborts the whole apply,
                // so the callback never receives a partial list.
                if (row.Axis.SelectedItem is not ScreenGuideAxis axis)
                {
                    _status.Text = LocalizationService.Get("EngineeringGuideAxes");
                    return;
                }
                if (!TryNumber(row.Coordinate.Text, out var coordinate))
                {
                    _status.Text = LocalizationService.Get("EngineeringCoordinateInvalid");
                    return;
                }
                // An indeterminate (null) check state counts as false.
                result.Add(new ScreenGuideDefinition(
                    row.Id, axis, coordinate,
                    row.Locked.IsChecked ?? false, row.Visible.IsChecked ?? false));
            }
            _status.Text = apply(result) ?? "";
            if (_status.Text.Length == 0) Close();
        };
        var cancel = new Button { Content = LocalizationService.Get("Cancel") };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(add);
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        header.Children.Add(actions);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        foreach (var guide in guides) Add(guide);
        // Focuses the coordinate box of the first row whose id equals selected; if nothing
        // matches, including a null selected value, nothing is focused.
        Loaded += (_, _) => _rows.FirstOrDefault(r => r.Id == selected)?.Coordinate.Focus();
    }

    private void Add(ScreenGuideDefinition guide)
    {
        var view = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        var axis = new ComboBox
        {
            ItemsSource = Enum.GetValues<ScreenGuideAxis>(), SelectedItem = guide.Axis,
            IsEditable = false, Width = 48, ToolTip = LocalizationService.Get("EngineeringGuideAxes"),
        };
        var value = new TextBox
        {
            Text = guide.Coordinate.ToString("R", CultureInfo.InvariantCulture), Width = 110,
        };
        var locked = new CheckBox
        {
            Content = LocalizationService.Get("EngineeringLocked"), IsChecked = guide.Locked,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var visible = new CheckBox
        {
            Content = LocalizationService.Get("EngineeringVisible"), IsChecked = guide.Visible,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var remove = new Button { Content = "×", ToolTip = LocalizationService.Get("Delete") };
        var row = new Row(guide.Id, axis, value, locked, visible, view);
        _rows.Add(row);
        // The closure captures this row and its panel, so removal drops the same entry from both
        // the data list and the visual list.
        remove.Click += (_, _) => { _rows.Remove(row); _list.Children.Remove(view); };
        view.Children.Add(axis);
        view.Children.Add(value);
        view.Children.Add(locked);
        view.Children.Add(visible);
        view.Children.Add(remove);
        _list.Children.Add(view);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one. Under a culture whose group
    /// separator is '.', "1.5" fails the first parse because Float does not allow group separators,
    /// and the invariant parse then yields 1.5. Infinity and NaN parse but are rejected as
    /// non-finite.
    /// </summary>
    internal static bool TryNumber(string text, out double value) =>
        (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
         || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        && double.IsFinite(value);
}
