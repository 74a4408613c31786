/*
 * Holds project-wide default style values for screens, text, fills and state colors, plus a named
 * color palette. Clone builds a fresh profile and fills it through CopyTo. CopyTo overwrites every
 * property of the target and rebuilds its palette from new entry objects, so the two profiles
 * share no palette entries. EnsurePalette seeds the palette from the current color properties only
 * while the palette is empty, so the colors it records depend on when it is first called.
 */
namespace DrareTor.ProjectModel;

public sealed class ProjectStyleProfile
{
    public const string CurrentVersion = "1";

    public string Version { get; set; } = CurrentVersion;
    public double ScreenWidth { get; set; } = 1920;
    public double ScreenHeight { get; set; } = 1080;
    public double GridSize { get; set; } = 10;
    public string ScreenBackground { get; set; } = "#15212A";
    public string GradientStart { get; set; } = string.Empty;
    public string GradientEnd { get; set; } = string.Empty;
    public double GradientAngle { get; set; } = 90;
    public string ScreenBorderColor { get; set; } = "#3D4A5D";
    public double ScreenBorderWidth { get; set; }
    public double ScreenCornerRadius { get; set; }

    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 16;
    public string TextColor { get; set; } = "#EEF1F8";
    public string TextBackground { get; set; } = "none";
    public NodeHorizontalAlignment HorizontalTextAlignment { get; set; } = NodeHorizontalAlignment.Center;
    public NodeVerticalAlignment VerticalTextAlignment { get; set; } = NodeVerticalAlignment.Center;
    public TextOverflowMode TextOverflow { get; set; } = TextOverflowMode.Wrap;

    public string SurfaceFill { get; set; } = "#263A5B";
    public string InputFill { get; set; } = "#FFFFFF";
    public string LineColor { get; set; } = "#6AA7FF";
    public double LineWidth { get; set; } = 2;
    public double ComponentCornerRadius { get; set; } = 4;

    public string AccentColor { get; set; } = "#6AA7FF";
    public string NormalColor { get; set; } = "#35C77A";
    public string WarningColor { get; set; } = "#E6B93A";
    public string AlarmColor { get; set; } = "#F06A6A";
    public string BadQualityColor { get; set; } = "#737B8F";
    public string BlinkColor { get; set; } = "#F06A6A";
    public int BlinkDurationMs { get; set; } = 1000;
    public double DisabledOpacity { get; set; } = 0.55;
    /// <summary>
    /// Getter-only: the list instance is fixed for the profile's lifetime and callers edit its
    /// contents; CopyTo relies on this by clearing and refilling the target's list rather than
    /// assigning a new one.
    /// </summary>
    public IList<ProjectColorDefinition> Palette { get; } = new List<ProjectColorDefinition>();

    public ProjectStyleProfile Clone()
    {
        var result = new ProjectStyleProfile();
        CopyTo(result);
        return result;
    }

    /// <summary>
    /// Throws ArgumentNullException on a null target. Afterwards the target's former palette
    /// entries are gone, replaced by copies of this profile's entries in the same order.
    /// </summary>
    public void CopyTo(ProjectStyleProfile target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Version = Version;
        target.ScreenWidth = ScreenWidth;
        target.ScreenHeight = ScreenHeight;
        target.GridSize = GridSize;
        target.ScreenBackground = ScreenBackground;
        target.GradientStart = GradientStart;
        target.GradientEnd = GradientEnd;
        target.GradientAngle = GradientAngle;
        target.ScreenBorderColor = ScreenBorderColor;
        target.ScreenBorderWidth = ScreenBorderWidth;
        target.ScreenCornerRadius = ScreenCornerRadius;
        target.FontFamily = FontFamily;
        target.FontSize = FontSize;
        target.TextColor = TextColor;
        target.TextBackground = TextBackground;
        target.HorizontalTextAlignment = HorizontalTextAlignment;
        target.VerticalTextAlignment = VerticalTextAlignment;
        target.TextOverflow = TextOverflow;
        target.SurfaceFill = SurfaceFill;
        target.InputFill = InputFill;
        target.LineColor = LineColor;
        target.LineWidth = LineWidth;
        target.ComponentCornerRadius = ComponentCornerRadius;
        target.AccentColor = AccentColor;
        target.NormalColor = NormalColor;
        target.WarningColor = WarningColor;
        target.AlarmColor = AlarmColor;
        target.BadQualityColor = BadQualityColor;
        target.BlinkColor = BlinkColor;
        target.BlinkDurationMs = BlinkDurationMs;
        target.DisabledOpacity = DisabledOpacity;
        target.Palette.Clear();
        foreach (var entry in Palette)
            target.Palette.Add(new ProjectColorDefinition(entry.Name, entry.Value));
    }

    /// <summary>
    /// Adds eight entries, Background through Bad quality, each taking the value of its property at
    /// call time; later property changes do not flow into these entries. With defaults, Accent
    /// receives "#6AA7FF" and Alarm receives "#F06A6A".
    /// </summary>
    public void EnsurePalette()
    {
        // Any existing entry, even just one, leaves the palette untouched, so a partial or
        // user-built palette is never completed or merged.
        if (Palette.Count > 0) return;
        Palette.Add(new ProjectColorDefinition("Background", ScreenBackground));
        Palette.Add(new ProjectColorDefinition("Surface", SurfaceFill));
        Palette.Add(new ProjectColorDefinition("Text", TextColor));
        Palette.Add(new ProjectColorDefinition("Accent", AccentColor));
        Palette.Add(new ProjectColorDefinition("Normal", NormalColor));
        Palette.Add(new ProjectColorDefinition("Warning", WarningColor));
        Palette.Add(new ProjectColorDefinition("Alarm", AlarmColor));
        Palette.Add(new ProjectColorDefinition("Bad quality", BadQualityColor));
    }
}
