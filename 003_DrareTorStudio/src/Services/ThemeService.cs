/*
 * Switches a WPF application between a light and a dark theme by writing named brushes and layout
 * values into Application.Current.Resources. Apply does all the work: it records the theme and
 * palette, writes the base color table, overlays AmbientColors when AmbientPreview is on in dark
 * mode, then derives the island and chrome keys from those brushes. It can then add a focus
 * palette, and last it points the system highlight keys at the theme's selection brushes. Toggle
 * flips the theme through Apply, and ThemeChanged fires after every Apply. All state is static and
 * shared process-wide.
 */
using System.Windows;
using System.Windows.Media;

namespace DrareTor.Studio.Services;

public static class ThemeService
{
    /// <summary>
    /// Overlay for the dark theme when AmbientPreview is on. It also has four keys,
    /// AccentBorderBrush and the Success, Warning and Error surface brushes, that DarkColors and
    /// LightColors lack; ApplyIslandResources borrows those values for plain dark mode.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AmbientColors = new Dictionary<string, string>
    {
        ["AppBackgroundBrush"] = "#15171A",
        ["PanelBackgroundBrush"] = "#1B1E23",
        ["PanelHeaderBrush"] = "#202329",
        ["ControlBackgroundBrush"] = "#202329",
        ["PopupBackgroundBrush"] = "#282D36",
        ["BorderBrush"] = "#30343C",
        ["PrimaryTextBrush"] = "#E8EBEF",
        ["SecondaryTextBrush"] = "#9BA3AF",
        ["MutedTextBrush"] = "#727B88",
        ["AccentBrush"] = "#B0BACB",
        ["AccentMutedBrush"] = "#282D36",
        ["HoverBackgroundBrush"] = "#282D36",
        ["PressedBackgroundBrush"] = "#303640",
        ["SelectedBackgroundBrush"] = "#303640",
        ["AccentHoverBrush"] = "#CDD3DE",
        ["AccentPressedBrush"] = "#919CAD",
        ["AccentForegroundBrush"] = "#15171A",
        ["InputBackgroundBrush"] = "#1B1E23",
        ["SubtleSurfaceBrush"] = "#202329",
        ["EditorSelectionBrush"] = "#353E4D",
        ["EditorBackgroundBrush"] = "#1B1E23",
        ["CanvasBackgroundBrush"] = "#15171A",
        ["DisabledBackgroundBrush"] = "#202329",
        ["DisabledTextBrush"] = "#656D79",
        ["EditorLineNumberBrush"] = "#727B88",
        ["AccentBorderBrush"] = "#414955",
        ["SuccessSurfaceBrush"] = "#20312A",
        ["WarningSurfaceBrush"] = "#332D21",
        ["ErrorSurfaceBrush"] = "#35262A"
    };

    /// <summary>
    /// Read only inside Apply, so changing it has no visible effect until Apply or Toggle runs
    /// again.
    /// </summary>
    internal static bool AmbientPreview { get; set; }
    /// <summary>
    /// Starts as Light, but no resources are written until Apply or Toggle is first called.
    /// </summary>
    public static StudioTheme Current { get; private set; } = StudioTheme.Light;
    /// <summary>
    /// CurrentAmbient means no focus palette; Apply only calls ApplyFocusResources for other
    /// values.
    /// </summary>
    public static FluidPalette CurrentFluidPalette { get; private set; } = FluidPalette.CurrentAmbient;

    /// <summary>
    /// Raised with a null sender because the service is static.
    /// </summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// Holds the same 25 keys as LightColors, so switching themes overwrites every base key the
    /// other theme set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkColors = new Dictionary<string, string>
    {
        ["AppBackgroundBrush"] = "#0F141C",
        ["PanelBackgroundBrush"] = "#171D27",
        ["PanelHeaderBrush"] = "#1D2532",
        ["ControlBackgroundBrush"] = "#121923",
        ["InputBackgroundBrush"] = "#121923",
        ["SubtleSurfaceBrush"] = "#1D2532",
        ["CanvasBackgroundBrush"] = "#0C121A",
        ["EditorBackgroundBrush"] = "#111821",
        ["PopupBackgroundBrush"] = "#1B2330",
        ["DisabledBackgroundBrush"] = "#202733",
        ["BorderBrush"] = "#344155",
        ["PrimaryTextBrush"] = "#E7EDF5",
        ["SecondaryTextBrush"] = "#AEB9C8",
        ["MutedTextBrush"] = "#7D8A9D",
        ["DisabledTextBrush"] = "#667386",
        ["AccentBrush"] = "#5596F6",
        ["AccentMutedBrush"] = "#203A60",
        ["HoverBackgroundBrush"] = "#222D3C",
        ["PressedBackgroundBrush"] = "#29384B",
        ["SelectedBackgroundBrush"] = "#244A78",
        ["AccentHoverBrush"] = "#6DA7FA",
        ["AccentPressedBrush"] = "#3E7FD8",
        ["AccentForegroundBrush"] = "#FFFFFF",
        ["EditorLineNumberBrush"] = "#70798C",
        ["EditorSelectionBrush"] = "#334F78"
    };

    private static readonly IReadOnlyDictionary<string, string> LightColors = new Dictionary<string, string>
    {
        ["AppBackgroundBrush"] = "#F3F5F8",
        ["PanelBackgroundBrush"] = "#FFFFFF",
        ["PanelHeaderBrush"] = "#F4F6F9",
        ["ControlBackgroundBrush"] = "#FAFBFC",
        ["InputBackgroundBrush"] = "#FFFFFF",
        ["SubtleSurfaceBrush"] = "#F2F4F8",
        ["CanvasBackgroundBrush"] = "#E8ECF2",
        ["EditorBackgroundBrush"] = "#FFFFFF",
        ["PopupBackgroundBrush"] = "#FFFFFF",
        ["DisabledBackgroundBrush"] = "#EDF0F4",
        ["BorderBrush"] = "#CDD3DC",
        ["PrimaryTextBrush"] = "#202733",
        ["SecondaryTextBrush"] = "#566273",
        ["MutedTextBrush"] = "#7B8594",
        ["DisabledTextBrush"] = "#99A2AF",
        ["AccentBrush"] = "#2569C8",
        ["AccentMutedBrush"] = "#DCE9FA",
        ["HoverBackgroundBrush"] = "#E9EEF5",
        ["PressedBackgroundBrush"] = "#DCE4EF",
        ["SelectedBackgroundBrush"] = "#DCE9FA",
        ["AccentHoverBrush"] = "#1E5EBA",
        ["AccentPressedBrush"] = "#184E9A",
        ["AccentForegroundBrush"] = "#FFFFFF",
        ["EditorLineNumberBrush"] = "#7B8594",
        ["EditorSelectionBrush"] = "#BDD7FA"
    };

    /// <summary>
    /// Flips the theme and applies it with the palette already stored.
    /// </summary>
    public static StudioTheme Toggle()
    {
        // Any value other than Dark, including an undefined enum value, becomes Dark.
        Current = Current == StudioTheme.Dark ? StudioTheme.Light : StudioTheme.Dark;
        Apply(Current);
        return Current;
    }

    public static void Apply(StudioTheme theme)
    {
        Apply(theme, CurrentFluidPalette);
    }

    public static void Apply(StudioTheme theme, FluidPalette palette)
    {
        // An undefined palette value, such as one cast from an out-of-range integer, falls back to
        // CurrentAmbient instead of reaching ApplyFocusResources.
        CurrentFluidPalette = Enum.IsDefined(palette) ? palette : FluidPalette.CurrentAmbient;
        // Must be set before ApplyIslandResources runs, because that method reads Current to
        // choose ErrorTextBrush and the surface brushes.
        Current = theme;
        var colors = theme == StudioTheme.Dark ? DarkColors : LightColors;
        var resources = Application.Current;
        // Without a running Application only Current, CurrentFluidPalette and the event are
        // handled; no resources change.
        if (resources is not null)
        {
            // Each key gets a new SolidColorBrush instance rather than a changed copy of the old
            // one.
            foreach (var color in colors)
                resources.Resources[color.Key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color.Value));
            // Runs after the base table so that keys present in both tables end up with the
            // ambient value.
            if (AmbientPreview && theme == StudioTheme.Dark)
                foreach (var color in AmbientColors)
                    resources.Resources[color.Key] = Brush(color.Value);
            // Must follow the color tables, because the non-ambient branch copies brushes such as
            // PanelBackgroundBrush that were just written.
            ApplyIslandResources(resources.Resources, AmbientPreview && theme == StudioTheme.Dark);
            // Runs after ApplyIslandResources because it overrides keys that method sets, such as
            // DesignerGridOpacity, IsAmbientFocus and InputBorderThickness.
            if (AmbientPreview && theme == StudioTheme.Dark && CurrentFluidPalette != FluidPalette.CurrentAmbient)
                ApplyFocusResources(resources.Resources, CurrentFluidPalette);
            foreach (var key in new ResourceKey[] { SystemColors.HighlightBrushKey, SystemColors.InactiveSelectionHighlightBrushKey })
            {
                // Under high contrast the overrides are removed so the system's own highlight
                // colors apply.
                if (SystemParameters.HighContrast)
                    resources.Resources.Remove(key);
                else
                    resources.Resources[key] = resources.Resources["SelectedBackgroundBrush"];
            }
            foreach (var key in new ResourceKey[] { SystemColors.HighlightTextBrushKey, SystemColors.InactiveSelectionHighlightTextBrushKey })
            {
                if (SystemParameters.HighContrast)
                    resources.Resources.Remove(key);
                else
                    resources.Resources[key] = resources.Resources["PrimaryTextBrush"];
            }
        }
        // Fires even when there is no Application and nothing was written.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static SolidColorBrush Brush(string value) =>
        new((Color)ColorConverter.ConvertFromString(value));

    /// <summary>
    /// Each pair returned by AmbientFocusPalettes.Colors becomes a brush. The palette must supply
    /// AmbientEndBrush, SidebarStartBrush and SidebarEndBrush; a missing key makes the cast yield
    /// null, and reading Color from null throws.
    /// </summary>
    private static void ApplyFocusResources(ResourceDictionary resources, FluidPalette palette)
    {
        foreach (var color in AmbientFocusPalettes.Colors(palette))
            resources[color.Key] = Brush(color.Value);
        // An angle of 45 degrees runs the gradient diagonally, and 90 runs it top to bottom.
        resources["AmbientBackgroundBrush"] = new LinearGradientBrush(((SolidColorBrush)resources["AppBackgroundBrush"]).Color, ((SolidColorBrush)resources["AmbientEndBrush"]).Color, 45);
        resources["SidebarBackgroundBrush"] = new LinearGradientBrush(((SolidColorBrush)resources["SidebarStartBrush"]).Color, ((SolidColorBrush)resources["SidebarEndBrush"]).Color, 90);

        resources["InputBorderThickness"] = new Thickness(1);
        resources["ActivityMarkerThickness"] = new Thickness(2, 0, 0, 0);
        resources["ToolHeaderRuleThickness"] = new Thickness(0, 0, 0, 1);
        resources["DesignerGridOpacity"] = 0.12;
        resources["DesignerMajorGridOpacity"] = 0.22;
        resources["IsAmbientFocus"] = true;
        // An alpha of 95 out of 255 gives a shadow at about 37% opacity.
        resources["IslandShadowColor"] = System.Windows.Media.Color.FromArgb(95, 7, 10, 15);
    }

    /// <summary>
    /// With ambient set, most keys get fixed colors. Otherwise they alias brushes already in the
    /// dictionary, so their values follow the base table Apply just wrote.
    /// </summary>
    private static void ApplyIslandResources(ResourceDictionary resources, bool ambient)
    {
        // The end points (0,0) to (1,1) run the gradient from the top-left corner to the
        // bottom-right.
        resources["AmbientBackgroundBrush"] = ambient
            ? new LinearGradientBrush(new System.Windows.Media.GradientStopCollection
            {
                new(Brush("#15171A").Color, 0), new(Brush("#181A1E").Color, 1)
            }, new Point(0, 0), new Point(1, 1))
            : resources["AppBackgroundBrush"];
        resources["AmbientGlowBrush"] = System.Windows.Media.Brushes.Transparent;
        resources["SidebarBackgroundBrush"] = ambient
            ? new LinearGradientBrush(Brush("#1B2029").Color, Brush("#222935").Color, 90)
            : resources["PanelBackgroundBrush"];
        resources["ElevatedSurfaceBrush"] = ambient ? Brush("#282D36") : resources["PanelHeaderBrush"];
        resources["MenuItemHoverBrush"] = ambient ? Brush("#353B46") : resources["HoverBackgroundBrush"];
        resources["DesignerChromeBackgroundBrush"] = ambient ? Brush("#15171A") : resources["CanvasBackgroundBrush"];
        resources["DesignerGridOpacity"] = ambient ? 0.22 : 0.65;
        // Tests AmbientPreview alone rather than ambient, so tile borders drop to zero in the
        // light theme too whenever the preview flag is on.
        resources["ToolTileBorderThickness"] = new Thickness(AmbientPreview ? 0 : 1);
        resources["IslandBackgroundBrush"] = ambient ? Brush("#202329") : resources["PanelBackgroundBrush"];
        resources["IslandBorderBrush"] = ambient ? Brush("#2D3139") : resources["BorderBrush"];
        resources["ActiveIslandBorderBrush"] = ambient ? Brush("#383E48") : resources["BorderBrush"];
        resources["ActivitySelectionBrush"] = ambient ? Brush("#2A303A") : resources["SelectedBackgroundBrush"];
        resources["ActiveWindowBrush"] = ambient ? Brush("#252930") : resources["PanelHeaderBrush"];
        resources["InactiveWindowBrush"] = resources["PanelBackgroundBrush"];
        resources["FocusBrush"] = resources["AccentBrush"];
        resources["SelectionBrush"] = resources["SelectedBackgroundBrush"];
        // The leading 80 is the alpha, so the ambient shadow is about half opaque; the non-ambient
        // shadow is fully transparent.
        resources["IslandShadowColor"] = ambient ? Brush("#800B0D10").Color : System.Windows.Media.Colors.Transparent;
        resources["IslandCornerRadius"] = new CornerRadius(12);
        resources["IsAmbientFocus"] = false;
        resources["InteractiveSurfaceBrush"] = resources["InputBackgroundBrush"];
        resources["ButtonSurfaceBrush"] = System.Windows.Media.Brushes.Transparent;
        resources["ControlBorderBrush"] = System.Windows.Media.Brushes.Transparent;
        resources["InputBorderThickness"] = new Thickness(0);
        resources["ActivityIconBrush"] = resources["SecondaryTextBrush"];
        resources["ActivityActiveIconBrush"] = resources["PrimaryTextBrush"];
        resources["ActivityMarkerBrush"] = resources["AccentBrush"];
        resources["ActivityMarkerThickness"] = new Thickness(0);
        resources["ToolTitleBrush"] = resources["SecondaryTextBrush"];
        resources["ToolHeaderRuleBrush"] = resources["BorderBrush"];
        resources["ToolHeaderRuleThickness"] = new Thickness(0);
        resources["ComponentOutlineBrush"] = resources["AccentBrush"];
        resources["ComponentDetailBrush"] = resources["MutedTextBrush"];
        resources["ComponentPreviewSurfaceBrush"] = resources["AccentMutedBrush"];
        // Both grid brushes share one color, and a major-grid opacity of 0 hides the major grid
        // unless ApplyFocusResources later raises it to 0.22.
        resources["DesignerGridBrush"] = Brush("#1E293B");
        resources["DesignerMajorGridBrush"] = Brush("#1E293B");
        resources["DesignerMajorGridOpacity"] = 0d;
        // Picks the error color from Current, which Apply has already set to the theme being
        // applied.
        resources["ErrorTextBrush"] = Brush(Current == StudioTheme.Dark ? "#F2A6AF" : "#9C233A");
        // In ambient mode these four keys already came from the AmbientColors overlay. Otherwise
        // they are set here, and plain dark mode borrows the ambient values because DarkColors has
        // none of them.
        if (!ambient)
        {
            resources["AccentBorderBrush"] = Brush(Current == StudioTheme.Dark ? AmbientColors["AccentBorderBrush"] : "#9CC0EE");
            resources["SuccessSurfaceBrush"] = Brush(Current == StudioTheme.Dark ? AmbientColors["SuccessSurfaceBrush"] : "#E4F6EC");
            resources["WarningSurfaceBrush"] = Brush(Current == StudioTheme.Dark ? AmbientColors["WarningSurfaceBrush"] : "#FBF3DC");
            resources["ErrorSurfaceBrush"] = Brush(Current == StudioTheme.Dark ? AmbientColors["ErrorSurfaceBrush"] : "#FCE9E9");
        }
    }
}
