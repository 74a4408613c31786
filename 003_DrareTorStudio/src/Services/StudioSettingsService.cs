/*
 * Loads and saves StudioSettings as indented camel-case JSON in UTF-8 without a byte order mark,
 * in a versioned file inside a chosen or default directory. Load either returns fresh defaults or
 * repairs what it read. Non-finite sizes take their default and finite ones are clamped to ranges.
 * Unknown enum values and null strings or collections are replaced, and case-insensitive
 * dictionaries are rebuilt. Save writes the object exactly as given through a temporary file in
 * the same directory, which is then moved over the target, so a failed write leaves the previous
 * file untouched.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace DrareTor.Studio.Services;

/// <summary>
/// Owns the local dependency-light settings document and bounds every persisted value before it can
/// influence project controls or window geometry.
/// </summary>
public sealed partial class StudioSettingsService
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public StudioSettingsService(string? settingsDirectory = null)
    {
        // Null selects the release profile's settings directory.
        SettingsDirectory = settingsDirectory ?? StudioReleaseProfile.SettingsDirectory;
        SettingsFilePath = Path.Combine(SettingsDirectory, "settings.v1.json");
    }

    public string SettingsDirectory { get; }
    public string SettingsFilePath { get; }

    /// <summary>
    /// NaN and infinities give the fallback, which is not itself clamped. Finite values are
    /// clamped, e.g. 300 with a minimum of 640 gives 640, and 20000 with a maximum of 10000 gives
    /// 10000.
    /// </summary>
    private static double FiniteSize(double value, double fallback, double min, double max)
    {
        if (!double.IsFinite(value))
            return fallback;
        return Math.Clamp(value, min, max);
    }

    private static WorkspacePanelLayout NormalizePanel(WorkspacePanelLayout panel)
    {
        // JSON can carry a numeric enum value that names no member; such a state hides the panel.
        if (!Enum.IsDefined(typeof(WorkspacePanelState), panel.State))
            panel.State = WorkspacePanelState.Hidden;
        // RestoreState is kept from being Hidden: an unknown or Hidden value becomes Floating.
        if (!Enum.IsDefined(typeof(WorkspacePanelState), panel.RestoreState) ||
            panel.RestoreState == WorkspacePanelState.Hidden)
        {
            panel.RestoreState = WorkspacePanelState.Floating;
        }

        if (!Enum.IsDefined(typeof(WorkspaceDockSide), panel.DockSide))
            panel.DockSide = WorkspaceDockSide.Left;
        // Null positions stay null; only NaN or infinite ones are cleared.
        if (panel.PhysicalLeft is { } left && !double.IsFinite(left))
            panel.PhysicalLeft = null;
        if (panel.PhysicalTop is { } top && !double.IsFinite(top))
            panel.PhysicalTop = null;
        // A width of 100 becomes 280, and NaN becomes 340.
        panel.Width = FiniteSize(panel.Width, 340, 280, 1200);
        panel.Height = FiniteSize(panel.Height, 570, 300, 1400);
        return panel;
    }

    /// <summary>Reads the settings document; a missing, unreadable or foreign-version file gives the defaults.</summary>
    public StudioSettings Load()
    {
        // Deserialize gives null for a JSON literal null, which then falls through to defaults
        // like a missing file.
        StudioSettings? settings = null;
        // Only I/O, permission, malformed-JSON and unsupported-type failures turn into defaults;
        // any other exception propagates to the caller.
        try
        {
            if (File.Exists(SettingsFilePath))
                settings = JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(SettingsFilePath, Utf8WithoutBom), SerializerOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            settings = null;
        }

        // Defaults are returned without normalization, since every initializer already lies inside
        // the ranges below.
        if (settings is null || settings.Version != StudioSettings.CurrentVersion)
            return new StudioSettings();

        // The window is at least 640 by 480 and at most 10000 each way. A non-finite position is
        // set to null.
        settings.WindowWidth = FiniteSize(settings.WindowWidth, 1440, 640, 10000);
        settings.WindowHeight = FiniteSize(settings.WindowHeight, 900, 480, 10000);
        if (settings.WindowLeft is { } left && !double.IsFinite(left))
            settings.WindowLeft = null;
        if (settings.WindowTop is { } top && !double.IsFinite(top))
            settings.WindowTop = null;
        settings.ObjectSnapGap = FiniteSize(settings.ObjectSnapGap, 10, 0, 100);
        // An integer, so only a range clamp applies: 0 becomes 1 and 50 becomes 20.
        settings.MajorGridMultiple = Math.Clamp(settings.MajorGridMultiple, 1, 20);
        settings.FluidDockLeftWidth = FiniteSize(settings.FluidDockLeftWidth, 320, 200, 1200);
        settings.FluidDockRightWidth = FiniteSize(settings.FluidDockRightWidth, 360, 200, 1200);
        settings.FluidDockBottomHeight = FiniteSize(settings.FluidDockBottomHeight, 240, 120, 1000);
        settings.ProjectPanelWidth = FiniteSize(settings.ProjectPanelWidth, 280, 160, 900);
        settings.PropertiesPanelWidth = FiniteSize(settings.PropertiesPanelWidth, 320, 200, 900);
        settings.InspectorLabelWidth = FiniteSize(settings.InspectorLabelWidth, 132, 60, 400);
        settings.BottomPanelHeight = FiniteSize(settings.BottomPanelHeight, 210, 100, 1000);
        // Null panel entries are removed, and each remaining layout is repaired in place.
        settings.FluidPanels = NormalizePanels(settings.FluidPanels);
        settings.ObjectPropertiesLayouts = NormalizePanels(settings.ObjectPropertiesLayouts);
        // A JSON null in the file overrides the initializer, so each string is set back to its
        // default here.
        settings.Theme ??= "Light";
        settings.FluidPalette ??= "CurrentAmbient";
        settings.InterfaceDensity ??= "Comfortable";
        settings.Language ??= "ru-RU";
        settings.UpdateChannel ??= StudioUpdateService.InstalledChannel;
        settings.FluidComponentFilter ??= "";
        settings.RecentProjects = (settings.RecentProjects ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        settings.PinnedRecentProjects = (settings.PinnedRecentProjects ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        // The copy puts back the case-insensitive comparer, which a dictionary built by the
        // deserializer does not carry.
        settings.RecentProjectOpenedAtUtc = new Dictionary<string, DateTimeOffset>(
            settings.RecentProjectOpenedAtUtc ?? [], StringComparer.OrdinalIgnoreCase);
        // Null tree states are dropped while copying into a case-insensitive dictionary.
        settings.ProjectTreeStates = new Dictionary<string, ProjectTreeWorkspaceState>(
            (settings.ProjectTreeStates ?? []).Where(pair => pair.Value is not null), StringComparer.OrdinalIgnoreCase);
        return settings;
    }

    /// <summary>
    /// An absent dictionary yields an empty one. The result is always a new ordinal-keyed
    /// dictionary without null values.
    /// </summary>
    private static Dictionary<string, WorkspacePanelLayout> NormalizePanels(Dictionary<string, WorkspacePanelLayout>? panels) =>
        (panels ?? []).Where(pair => pair.Value is not null)
            .ToDictionary(pair => pair.Key, pair => NormalizePanel(pair.Value), StringComparer.Ordinal);

    /// <summary>Puts the fully written temporary file in place of the settings file in one step.</summary>
    internal static void CommitSettingsFile(string temporaryPath, string targetPath) =>
        File.Move(temporaryPath, targetPath, overwrite: true);

    public void Save(StudioSettings settings)
    {
        // No bounding happens here; out-of-range values are written as they are and corrected only
        // by the next Load.
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        WriteAtomically(SettingsFilePath, json);
    }

    private static void WriteAtomically(string targetPath, string contents)
    {
        // Null only for a root path, which has no directory to hold the temporary file.
        var directory = Path.GetDirectoryName(targetPath);
        if (directory == null)
            throw new InvalidOperationException("Settings file must have a parent directory.");

        Directory.CreateDirectory(directory);
        // Placing the file in the target's directory keeps the move a rename on one volume. The
        // leading dot and a random GUID keep concurrent saves from sharing a temporary file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, contents, Utf8WithoutBom);
            CommitSettingsFile(temporaryPath, targetPath);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. It is deleted here only
            // when writing or moving threw, and that exception still propagates.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
