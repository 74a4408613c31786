/*
 * Shows a dialog of eight text rows for a screen workspace rectangle and its four insets, and
 * hands edited or cleared bounds to the caller's apply callback. Apply parses every row with
 * EngineeringGuidesWindow.TryNumber and stops at the first bad entry, while Reset passes null.
 * Either way the callback's return value is an error message: null or empty closes the window, and
 * anything else is shown in the status line while the dialog stays open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.Experimental;

internal sealed class EngineeringBoundsWindow : IslandWindow
{
    internal EngineeringBoundsWindow(
        Window owner, ScreenWorkspaceBounds bounds, Func<ScreenWorkspaceBounds?, string?> apply)
    {
        Owner = owner;
        Title = LocalizationService.Get("EngineeringBoundsTitle");
        Width = 390; Height = 490; MinWidth = 340; MinHeight = 420;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Merging the owner's resources lets the ErrorTextBrush reference below resolve inside
        // this window.
        Resources.MergedDictionaries.Add(owner.Resources);
        var layout = new StackPanel { Margin = new Thickness(16) };
        layout.Children.Add(new TextBlock
        {
            Text = LocalizationService.Get("EngineeringBoundsHelp"), TextWrapping = TextWrapping.Wrap,
        });
        // values and keys are parallel arrays: entry i of each produces row i, so reordering one
        // without the other mislabels the fields.
        var values = new[]
        {
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            bounds.Left, bounds.Top, bounds.Right, bounds.Bottom,
        };
        var keys = new[]
        {
            "X", "Y", "Width", "Height", "EngineeringInsetLeft", "EngineeringInsetTop",
            "EngineeringInsetRight", "EngineeringInsetBottom",
        };
        var fields = new List<TextBox>();
        for (var i = 0; i < values.Length; i++)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get(keys[i]), Width = 140, VerticalAlignment = VerticalAlignment.Center,
            });
            // Round-trip "R" formatting with the invariant culture gives text that TryNumber
            // parses back to the same double, so applying unchanged fields does not drift the
            // values.
            var box = new TextBox { Text = values[i].ToString("R", CultureInfo.InvariantCulture) };
            fields.Add(box);
            row.Children.Add(box);
            layout.Children.Add(row);
        }
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // SetResourceReference keeps the brush tracking the resource, so a later change to
        // ErrorTextBrush recolours the message.
        status.SetResourceReference(Control.ForegroundProperty, "ErrorTextBrush");
        layout.Children.Add(status);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var reset = new Button { Content = LocalizationService.Get("EngineeringBoundsReset") };
        reset.Click += (_, _) =>
        {
            status.Text = apply(null) ?? "";
            if (status.Text.Length == 0) Close();
        };
        var save = new Button { Content = LocalizationService.Get("Apply") };
        save.Click += (_, _) =>
        {
            // parsed[i] comes from fields[i], so the constructor arguments below follow the row
            // order of values; the size of 8 matches the eight rows built above.
            var parsed = new double[8];
            for (var i = 0; i < fields.Count; i++)
                if (!EngineeringGuidesWindow.TryNumber(fields[i].Text, out parsed[i]))
                {
                    status.Text = LocalizationService.Get("EngineeringCoordinateInvalid");
                    return;
                }
            status.Text = apply(new ScreenWorkspaceBounds(
                parsed[0], parsed[1], parsed[2], parsed[3], parsed[4], parsed[5], parsed[6], parsed[7])) ?? "";
            if (status.Text.Length == 0) Close();
        };
        var cancel = new Button { Content = LocalizationService.Get("Cancel") };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(reset);
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        layout.Children.Add(actions);
        Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
