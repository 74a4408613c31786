/*
 * Holds a whole project in memory: identity and name, schema version strings, default screen and
 * menu ids, a style profile, and eleven mutable lists of definitions. Callers fill the lists
 * directly, and the Find methods read them back by id. Each Find method scans its list in order
 * with a case-sensitive ordinal comparison. It returns the first match, or null when nothing
 * matches. Nothing here keeps ids unique, so with duplicates the earliest entry wins. Nothing here
 * checks that the default ids point at existing items either.
 */
namespace DrareTor.ProjectModel;

public sealed class MetaProject
{
    /// <summary>
    /// Null id or name throws ArgumentNullException, while empty or whitespace throws
    /// ArgumentException; the Name setter later does no such check.
    /// </summary>
    public MetaProject(string id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Id = id;
        Name = name;
    }

    /// <summary>
    /// Id is get-only, so it stays the key the lookups match for the object's whole life.
    /// </summary>
    public string Id { get; }
    public string Name { get; set; }
    /// <summary>
    /// CommonScreenId has no initializer and is null until assigned, unlike the other string
    /// settings below.
    /// </summary>
    public string CommonScreenId { get; set; }

    public string SchemaVersion { get; set; } = "1.0";
    public string SourceSchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// "main" is only a string; no screen with that id is created or checked here.
    /// </summary>
    public string DefaultScreenId { get; set; } = "main";
    public string DefaultNavigationMenuId { get; set; } = string.Empty;
    public ProjectStyleProfile Style { get; } = new();

    /// <summary>
    /// Only the list references are read-only; items can be added and removed freely.
    /// </summary>
    public IList<ProjectFolderDefinition> Folders { get; } = new List<ProjectFolderDefinition>();
    public IList<ConnectionDefinition> Connections { get; } = new List<ConnectionDefinition>();
    public IList<DeviceDefinition> Devices { get; } = new List<DeviceDefinition>();
    public IList<ScreenDefinition> Screens { get; } = new List<ScreenDefinition>();
    public IList<ComponentDefinition> Components { get; } = new List<ComponentDefinition>();
    public IList<FaceplateDefinition> Faceplates { get; } = new List<FaceplateDefinition>();
    public IList<ProjectAssetDefinition> Assets { get; } = new List<ProjectAssetDefinition>();
    public IList<TagDefinition> Tags { get; } = new List<TagDefinition>();
    public IList<HmiVariableDefinition> HmiVariables { get; } = new List<HmiVariableDefinition>();
    public IList<RuntimeTargetDefinition> RuntimeTargets { get; } = new List<RuntimeTargetDefinition>();
    public IList<NavigationMenuDefinition> NavigationMenus { get; } = new List<NavigationMenuDefinition>();

    /// <summary>
    /// Ordinal means "Main" does not find "main".
    /// </summary>
    public ProjectFolderDefinition FindFolder(string id)
        => Folders.FirstOrDefault(folder => string.Equals(folder.Id, id, StringComparison.Ordinal));

    public ConnectionDefinition FindConnection(string id)
        => Connections.FirstOrDefault(connection => string.Equals(connection.Id, id, StringComparison.Ordinal));

    public DeviceDefinition FindDevice(string id)
        => Devices.FirstOrDefault(device => string.Equals(device.Id, id, StringComparison.Ordinal));
    public RuntimeTargetDefinition FindRuntimeTarget(string id)
        => RuntimeTargets.FirstOrDefault(target => string.Equals(target.Id, id, StringComparison.Ordinal));

    public ScreenDefinition FindScreen(string id)
        => Screens.FirstOrDefault(screen => string.Equals(screen.Id, id, StringComparison.Ordinal));

    public ComponentDefinition FindComponent(string id)
        => Components.FirstOrDefault(component => string.Equals(component.Id, id, StringComparison.Ordinal));

    public FaceplateDefinition FindFaceplate(string id)
        => Faceplates.FirstOrDefault(faceplate => string.Equals(faceplate.Id, id, StringComparison.Ordinal));

    public TagDefinition FindTag(string id)
        => Tags.FirstOrDefault(tag => string.Equals(tag.Id, id, StringComparison.Ordinal));

    public NavigationMenuDefinition FindNavigationMenu(string id)
        => NavigationMenus.FirstOrDefault(menu => string.Equals(menu.Id, id, StringComparison.Ordinal));
}
