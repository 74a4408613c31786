/*
 * Holds the Studio's session preferences, which StudioSettingsService reads from and writes to a
 * JSON file: window geometry, snapping and grid switches, panel sizes and layouts, theme and
 * language, update preferences and recent-project history. The property initializers give the
 * values used on a fresh start and whenever a stored document is rejected. After reading, the
 * loader clamps the numeric values and rebuilds the collections. ProjectTreeWorkspaceState records
 * how one project's tree was left.
 */
using System.Collections.Generic;

namespace DrareTor.Studio.Services;

/// <summary>
/// Describes local-machine session state. This excludes project model state and remote security credentials.
/// </summary>
public sealed class StudioSettings
{
    /// <summary>
    /// Load compares the stored Version with this value, and a document carrying any other value is
    /// discarded in favour of defaults rather than migrated.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public double WindowWidth { get; set; } = 1440;
    public double WindowHeight { get; set; } = 900;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public string WindowState { get; set; } = "Maximized";
    public bool AutoHideFloatingComponents { get; set; } = true;
    public bool SnapToObjects { get; set; } = true;
    public bool SnapToCentersAndEdges { get; set; } = true;
    public bool SnapToWorkspace { get; set; } = true;
    public bool SnapToGrid { get; set; } = true;
    public bool ShowRulers { get; set; } = true;
    public bool ShowGrid { get; set; } = true;
    public bool ShowMinorGrid { get; set; } = true;
    public bool ShowMajorGrid { get; set; } = true;
    /// <summary>
    /// Clamped to 1 through 20 on load.
    /// </summary>
    public int MajorGridMultiple { get; set; } = 5;
    public bool ShowGuides { get; set; } = true;
    public bool SnapToGuides { get; set; } = true;
    public double ObjectSnapGap { get; set; } = 10;
    /// <summary>
    /// Keys compare ordinally and case-sensitively here, unlike the project-path dictionaries
    /// further down, which ignore case.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, WorkspacePanelLayout> FluidPanels { get; set; } =
        new(StringComparer.Ordinal);
    public System.Collections.Generic.Dictionary<string, WorkspacePanelLayout> ObjectPropertiesLayouts { get; set; } =
        new(StringComparer.Ordinal);
    public bool FullscreenMainWindow { get; set; }
    public bool ConstrainWorkspace { get; set; }
    public double FluidDockLeftWidth { get; set; } = 320;
    public double FluidDockRightWidth { get; set; } = 360;
    public double FluidDockBottomHeight { get; set; } = 240;
    public string FluidComponentFilter { get; set; } = "";
    public double ProjectPanelWidth { get; set; } = 280;
    public double PropertiesPanelWidth { get; set; } = 320;
    public bool ProjectPanelCollapsed { get; set; }
    public bool PropertiesPanelCollapsed { get; set; }
    public double InspectorLabelWidth { get; set; } = 132;
    public string Theme { get; set; } = "Light";
    public string FluidPalette { get; set; } = "CurrentAmbient";
    public string InterfaceDensity { get; set; } = "Comfortable";
    public string Language { get; set; } = "ru-RU";
    public double BottomPanelHeight { get; set; } = 210;
    public bool BottomPanelCollapsed { get; set; } = true;
    public bool EnableStartPageAnimation { get; set; } = true;
    public bool AutomaticallyCheckForUpdates { get; set; } = true;
    /// <summary>
    /// Defaults to the installed build's channel, which is also what
    /// StudioUpdateService.SelectChannel falls back to for blank text.
    /// </summary>
    public string UpdateChannel { get; set; } = StudioUpdateService.InstalledChannel;
    public string DefaultModbusByteOrder { get; set; } = "BigEndian";
    public string DefaultModbusWordOrder { get; set; } = "HighWordFirst";
    public bool PrepareAiWorkspaceOnOpen { get; set; } = true;
    /// <summary>
    /// The loader drops null, empty and whitespace-only entries but keeps their order and any
    /// duplicates.
    /// </summary>
    public List<string> RecentProjects { get; set; } = new();
    public List<string> PinnedRecentProjects { get; set; } = new();
    /// <summary>
    /// Keyed by project path ignoring case, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, DateTimeOffset> RecentProjectOpenedAtUtc { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ProjectTreeWorkspaceState> ProjectTreeStates { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string? LastProjectPath { get; set; }
}

public sealed class ProjectTreeWorkspaceState
{
    /// <summary>
    /// Restored per project through ProjectTreeStates; the loader drops null entries of this type
    /// but does not inspect their contents.
    /// </summary>
    public List<string> ExpandedStateKeys { get; set; } = new();
    public string? SelectedStateKey { get; set; }
    public double VerticalOffset { get; set; }
}
