using System.Globalization;
using System.Reflection;
using DrareTor.MetaML;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

/// <summary>
/// Imports the style of another project: its settings and palette colours are compared with the open project's
/// (<see cref="Compare"/>), and the chosen ones are copied in (<see cref="Apply"/>).
/// </summary>
public static class ProjectStyleImportService
{
    /// <summary>Palette colours are listed under this prefix followed by the colour's name.</summary>
    public const string PalettePrefix = "Palette/";

    private static readonly PropertyInfo[] Settings = typeof(ProjectStyleProfile)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanWrite && property.Name != nameof(ProjectStyleProfile.Version))
        .ToArray();

    /// <summary>The style of the project document (<c>project.xml</c>) at <paramref name="path"/>, or of the project.xml in that folder.</summary>
    public static ProjectStyleProfile Load(string path)
    {
        var file = Directory.Exists(path) ? Path.Combine(path, "project.xml") : path;
        var result = new ProjectMetaMlSerializer().Parse(File.ReadAllText(file));
        if (result.Value is null)
            throw new InvalidDataException(string.Join(Environment.NewLine, result.Diagnostics.Select(diagnostic => diagnostic.Message)));
        return result.Value.Style;
    }

    /// <summary>The settings and palette colours that differ between <paramref name="current"/> and <paramref name="incoming"/>.</summary>
    public static IReadOnlyList<ProjectStyleChange> Compare(ProjectStyleProfile current, ProjectStyleProfile incoming)
    {
        var changes = new List<ProjectStyleChange>();
        foreach (var setting in Settings)
        {
            var currentValue = Text(setting.GetValue(current));
            var incomingValue = Text(setting.GetValue(incoming));
            if (currentValue != incomingValue) changes.Add(new(setting.Name, currentValue, incomingValue));
        }
        foreach (var color in incoming.Palette)
        {
            var currentValue = current.Palette.FirstOrDefault(entry => entry.Name == color.Name)?.Value ?? string.Empty;
            if (currentValue != color.Value) changes.Add(new(PalettePrefix + color.Name, currentValue, color.Value));
        }
        return changes;
    }

    /// <summary>
    /// Copies the settings and colours named by <paramref name="keys"/> from <paramref name="incoming"/> into <paramref name="target"/>;
    /// with <paramref name="replace"/> the palette colours the incoming style lacks are removed too.
    /// </summary>
    public static void Apply(ProjectStyleProfile target, ProjectStyleProfile incoming, IReadOnlyCollection<string> keys, bool replace)
    {
        foreach (var setting in Settings.Where(setting => keys.Contains(setting.Name)))
            setting.SetValue(target, setting.GetValue(incoming));
        foreach (var color in incoming.Palette.Where(color => keys.Contains(PalettePrefix + color.Name)))
        {
            var index = IndexOf(target.Palette, color.Name);
            if (index < 0) target.Palette.Add(new ProjectColorDefinition(color.Name, color.Value));
            else target.Palette[index] = new ProjectColorDefinition(color.Name, color.Value);
        }
        if (!replace) return;
        foreach (var color in target.Palette.Where(color => IndexOf(incoming.Palette, color.Name) < 0).ToArray())
            target.Palette.Remove(color);
    }

    private static int IndexOf(IList<ProjectColorDefinition> palette, string name)
    {
        for (var index = 0; index < palette.Count; index++)
            if (palette[index].Name == name) return index;
        return -1;
    }

    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
}
