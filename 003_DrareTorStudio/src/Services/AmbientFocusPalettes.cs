/*
 * Supplies hex colour strings for the studio theme, keyed by brush resource name, in two palettes.
 * Dark holds the full key set; Neutral is built once from a copy of Dark with most entries
 * replaced, so both palettes have exactly the same keys. Normalize turns a stored setting string
 * into a FluidPalette, and Colors maps that value to one of the two shared read-only dictionaries.
 */
using System.Collections.ObjectModel;

namespace DrareTor.Studio.Services;

/// <summary>Central SCADA-dark roles, with Neutral overrides for a subset of the roles.</summary>
internal static class AmbientFocusPalettes
{
    /// <summary>
    /// Base palette and source of every key; a key added here also appears in Neutral, with this
    /// colour unless CreateNeutral replaces it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Dark = new ReadOnlyDictionary<string, string>(
        new Dictionary<string, string>
        {
            ["AppBackgroundBrush"] = "#12161C", ["CanvasBackgroundBrush"] = "#17202A", ["DesignerChromeBackgroundBrush"] = "#17202A",
            ["AmbientEndBrush"] = "#171D25", ["SidebarStartBrush"] = "#19212C", ["SidebarEndBrush"] = "#222C39",
            ["PanelBackgroundBrush"] = "#292F38", ["IslandBackgroundBrush"] = "#292F38", ["PanelHeaderBrush"] = "#303A47",
            ["InactiveWindowBrush"] = "#2D3540", ["ActiveWindowBrush"] = "#354253", ["ControlBackgroundBrush"] = "#343D49",
            ["InputBackgroundBrush"] = "#343D49", ["InteractiveSurfaceBrush"] = "#343D49", ["ButtonSurfaceBrush"] = "#343D49",
            ["PopupBackgroundBrush"] = "#303A47", ["ElevatedSurfaceBrush"] = "#343D49", ["SubtleSurfaceBrush"] = "#303641",
            ["BorderBrush"] = "#495565", ["IslandBorderBrush"] = "#495565", ["ActiveIslandBorderBrush"] = "#8299B5",
            ["ControlBorderBrush"] = "#7E91AA", ["PrimaryTextBrush"] = "#E8EDF3", ["SecondaryTextBrush"] = "#B4BFCE",
            ["MutedTextBrush"] = "#9CABBD", ["DisabledTextBrush"] = "#738092", ["DisabledBackgroundBrush"] = "#2A3039",
            ["AccentBrush"] = "#628FC4", ["AccentHoverBrush"] = "#79A3D3", ["AccentPressedBrush"] = "#527DAF",
            ["AccentForegroundBrush"] = "#12161C", ["AccentMutedBrush"] = "#32435B", ["AccentBorderBrush"] = "#96BCE8",
            ["FocusBrush"] = "#96BCE8", ["HoverBackgroundBrush"] = "#414E60", ["MenuItemHoverBrush"] = "#414E60",
            ["PressedBackgroundBrush"] = "#3B516C", ["SelectedBackgroundBrush"] = "#344E6C", ["SelectionBrush"] = "#344E6C",
            ["ActivitySelectionBrush"] = "#344E6C", ["ActivityIconBrush"] = "#B7C3D1", ["ActivityActiveIconBrush"] = "#E2EEFC",
            ["ActivityMarkerBrush"] = "#96BCE8", ["ToolTitleBrush"] = "#E8EDF3", ["ToolHeaderRuleBrush"] = "#495565",
            ["ComponentOutlineBrush"] = "#BDD2E9", ["ComponentDetailBrush"] = "#9CABBD", ["ComponentPreviewSurfaceBrush"] = "#303A47",
            ["EditorBackgroundBrush"] = "#202630", ["EditorLineNumberBrush"] = "#9CABBD", ["EditorSelectionBrush"] = "#344E6C",
            ["DesignerGridBrush"] = "#8293A7", ["DesignerMajorGridBrush"] = "#9CAFC5",
        });
    /// <summary>
    /// Must stay declared after Dark: static initializers run in text order, and CreateNeutral
    /// reads Dark, which would still be null if this line came first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Neutral = CreateNeutral();

    /// <summary>
    /// Parsing ignores case, so "ambientfocusneutral" yields AmbientFocusNeutral. IsDefined is
    /// needed because TryParse also accepts numeric text: "42" parses but is not a named member, so
    /// it falls back to CurrentAmbient, as do null and empty input.
    /// </summary>
    internal static FluidPalette Normalize(string? value) =>
        Enum.TryParse<FluidPalette>(value, true, out var palette) && Enum.IsDefined(palette) ? palette : FluidPalette.CurrentAmbient;

    private static IReadOnlyDictionary<string, string> CreateNeutral()
    {
        // Copying Dark first means any key not overridden below keeps its Dark value;
        // AccentForegroundBrush and ActivityActiveIconBrush are the two keys left unchanged.
        var colors = Dark.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The indexer assignment adds a key when it is absent, so a misspelled name here creates
        // an extra entry instead of failing.
        void Set(string color, params string[] keys)
        {
            foreach (var key in keys) colors[key] = color;
        }
        Set("#151619", "AppBackgroundBrush");
        Set("#1C1E22", "CanvasBackgroundBrush", "DesignerChromeBackgroundBrush");
        Set("#1A1C20", "AmbientEndBrush");
        Set("#20232A", "SidebarStartBrush");
        Set("#292D35", "SidebarEndBrush");
        Set("#303238", "PanelBackgroundBrush", "IslandBackgroundBrush");
        Set("#373A41", "PanelHeaderBrush", "PopupBackgroundBrush", "InactiveWindowBrush");
        Set("#424751", "ActiveWindowBrush");
        Set("#3B3D42", "ControlBackgroundBrush", "InputBackgroundBrush", "InteractiveSurfaceBrush", "ButtonSurfaceBrush", "ElevatedSurfaceBrush");
        Set("#35383F", "SubtleSurfaceBrush", "ComponentPreviewSurfaceBrush");
        Set("#555B66", "BorderBrush", "IslandBorderBrush", "ToolHeaderRuleBrush");
        Set("#95A1B4", "ActiveIslandBorderBrush");
        Set("#8B929E", "ControlBorderBrush");
        Set("#ECEDEF", "PrimaryTextBrush", "ToolTitleBrush");
        Set("#C0C5CE", "SecondaryTextBrush");
        Set("#B9BDC5", "ActivityIconBrush");
        Set("#A5ADB8", "MutedTextBrush", "ComponentDetailBrush", "EditorLineNumberBrush");
        Set("#7A7F89", "DisabledTextBrush");
        Set("#32343A", "DisabledBackgroundBrush");
        Set("#718FAF", "AccentBrush");
        Set("#86A4C3", "AccentHoverBrush");
        Set("#627F9E", "AccentPressedBrush");
        Set("#343F4D", "AccentMutedBrush");
        Set("#A8C5E5", "AccentBorderBrush", "FocusBrush", "ActivityMarkerBrush");
        Set("#4B505A", "HoverBackgroundBrush", "MenuItemHoverBrush");
        Set("#414F60", "PressedBackgroundBrush");
        Set("#3E526B", "SelectedBackgroundBrush", "SelectionBrush", "ActivitySelectionBrush", "EditorSelectionBrush");
        Set("#CAD5E2", "ComponentOutlineBrush");
        Set("#27292E", "EditorBackgroundBrush");
        Set("#989FA9", "DesignerGridBrush");
        Set("#B1B9C6", "DesignerMajorGridBrush");
        // The wrapper blocks writes through the returned dictionary, and the mutable copy is not
        // kept anywhere else.
        return new ReadOnlyDictionary<string, string>(colors);
    }

    /// <summary>
    /// Only AmbientFocusNeutral selects Neutral; CurrentAmbient and every other value get Dark, and
    /// each call returns the same instance.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Colors(FluidPalette palette) =>
        palette == FluidPalette.AmbientFocusNeutral ? Neutral : Dark;
}
