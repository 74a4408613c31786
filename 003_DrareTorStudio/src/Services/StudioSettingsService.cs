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
        SettingsDirectory = settingsDirectory ?? StudioReleaseProfile.SettingsDirectory;
        SettingsFilePath = Path.Combine(SettingsDirectory, "settings.v1.json");
    }

    public string SettingsDirectory { get; }
    public string SettingsFilePath { get; }

    private static double FiniteSize(double value, double fallback, double min, double max)
    {
        if (!double.IsFinite(value))
            return fallback;
        return Math.Clamp(value, min, max);
    }

    private static WorkspacePanelLayout NormalizePanel(WorkspacePanelLayout panel)
    {
        if (!Enum.IsDefined(typeof(WorkspacePanelState), panel.State))
            panel.State = WorkspacePanelState.Hidden;
        if (!Enum.IsDefined(typeof(WorkspacePanelState), panel.RestoreState) ||
            panel.RestoreState == WorkspacePanelState.Hidden)
        {
            panel.RestoreState = WorkspacePanelState.Floating;
        }

        if (!Enum.IsDefined(typeof(WorkspaceDockSide), panel.DockSide))
            panel.DockSide = WorkspaceDockSide.Left;
        if (panel.PhysicalLeft is { } left && !double.IsFinite(left))
            panel.PhysicalLeft = null;
        if (panel.PhysicalTop is { } top && !double.IsFinite(top))
            panel.PhysicalTop = null;
        panel.Width = FiniteSize(panel.Width, 340, 280, 1200);
        panel.Height = FiniteSize(panel.Height, 570, 300, 1400);
        return panel;
    }

    public void Save(StudioSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        WriteAtomically(SettingsFilePath, json);
    }

    private static void WriteAtomically(string targetPath, string contents)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (directory == null)
            throw new InvalidOperationException("Settings file must have a parent directory.");

        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, contents, Utf8WithoutBom);
            CommitSettingsFile(temporaryPath, targetPath);
        }
        finally
        {
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
