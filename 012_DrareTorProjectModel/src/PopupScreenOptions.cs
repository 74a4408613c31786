/*
 * Settings for showing a screen as a popup, defaulting to a modal, draggable, centred window that
 * closes on Escape or navigation.
 */
namespace DrareTor.ProjectModel;

public sealed class PopupScreenOptions
{
    public string Title { get; set; } = string.Empty;
    public bool Modal { get; set; } = true;
    public bool Draggable { get; set; } = true;
    public bool Resizable { get; set; }
    public bool ShowCloseButton { get; set; } = true;
    public bool CloseOnEscape { get; set; } = true;
    public bool CloseOnOutsideClick { get; set; }
    public bool CloseOnNavigate { get; set; } = true;
    public bool AllowMultipleInstances { get; set; }
    public PopupPosition Position { get; set; } = PopupPosition.Center;
    /// <summary>
    /// Null InitialX or InitialY means no explicit start coordinate is set.
    /// </summary>
    public double? InitialX { get; set; }
    public double? InitialY { get; set; }
    public double MinWidth { get; set; } = 120d;
    /// <summary>
    /// A null MaxWidth or MaxHeight means no upper bound is set, while the minimums always have a
    /// value.
    /// </summary>
    public double? MaxWidth { get; set; }
    public double MinHeight { get; set; } = 80d;
    public double? MaxHeight { get; set; }
    public string OverlayColor { get; set; } = "#000000";
    /// <summary>
    /// Opacity is stored as given, with no clamping to 0 to 1.
    /// </summary>
    public double OverlayOpacity { get; set; } = 0.45d;
}
