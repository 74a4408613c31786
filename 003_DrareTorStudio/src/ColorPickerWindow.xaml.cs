/*
 * Lets the user choose a colour either by picking a palette entry, which copies its value into the
 * text box, or by typing. Every text change refreshes the preview, and OK accepts only text that
 * parses as a WPF colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio;

/// <summary>Picks a colour from the project palette or as a hex code; <see cref="SelectedColor"/> holds it after OK.</summary>
public partial class ColorPickerWindow : Window
{
    public ColorPickerWindow(string? initialColor, IEnumerable<ProjectColorDefinition>? palette)
    {
        InitializeComponent();
        // A palette value that does not parse still appears in the list, with a null brush.
        PaletteList.ItemsSource = (palette ?? [])
            .Select(entry => new PaletteEntry(entry.Name, entry.Value, TryParse(entry.Value)))
            .ToArray();
        ColorBox.Text = initialColor ?? string.Empty;
        // Until OK succeeds, the result is the initial text exactly as given, untrimmed.
        SelectedColor = ColorBox.Text;
    }

    public string SelectedColor { get; private set; }

    private void Palette_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (PaletteList.SelectedItem is PaletteEntry entry)
            ColorBox.Text = entry.Value;
    }

    private void ColorBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        PreviewBorder.Background = TryParse(ColorBox.Text);
        StatusText.Text = string.Empty;
    }

    private void Accept_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (TryParse(ColorBox.Text) is null)
        {
            StatusText.Text = LocalizationService.Get("ColorInvalid");
            return;
        }
        // Only on success is the text trimmed and stored; setting DialogResult closes the dialog.
        SelectedColor = ColorBox.Text.Trim();
        DialogResult = true;
    }

    /// <summary>
    /// Returns null for blank text or for text the colour converter rejects with a format error;
    /// that null feeds both the preview and the OK check.
    /// </summary>
    private static Brush? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(text.Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private sealed record PaletteEntry(string Name, string Value, Brush? Brush);
}
