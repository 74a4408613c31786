/*
 * Three scene node types built on SceneNode, each passing its id to the base and reporting a fixed
 * Kind string. ImageNode points at an asset by id. ComponentInstanceNode points at a component
 * definition by id and version and carries maps for that one instance. NavigationMenuNode holds
 * the display settings for the menu chosen by MenuId.
 */
namespace DrareTor.ProjectModel;

public sealed class ImageNode(string id) : SceneNode(id)
{
    public override string Kind => "Image";

    public string AssetId { get; set; } = string.Empty;

    public string Stretch { get; set; } = "Uniform";

}

public sealed class ComponentInstanceNode(string id) : SceneNode(id)
{
    public override string Kind => "ComponentInstance";

    public string DefinitionId { get; set; } = string.Empty;

    public string DefinitionVersion { get; set; } = string.Empty;

    public string Context { get; set; } = string.Empty;

    /// <summary>
    /// Keys compare ordinally, so "Text" and "text" are separate entries; the map itself cannot be
    /// replaced, only edited.
    /// </summary>
    public IDictionary<string, string> Overrides { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IDictionary<string, string> ParameterBindings { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Same ordinal keying and getter-only rule as Overrides and ParameterBindings.
    /// </summary>
    public IDictionary<string, ComponentCommandMappingDefinition> CommandMappings { get; } =
        new Dictionary<string, ComponentCommandMappingDefinition>(StringComparer.Ordinal);
}

public sealed class NavigationMenuNode(string id) : SceneNode(id)
{
    public override string Kind => "NavigationMenu";

    public string MenuId { get; set; } = string.Empty;

    /// <summary>
    /// No initializer, so Presentation and SubmenuMode start at their enum's zero value.
    /// </summary>
    public NavigationPresentation Presentation { get; set; }

    public NavigationOrientation Orientation { get; set; } = NavigationOrientation.Vertical;

    public NavigationSubmenuMode SubmenuMode { get; set; }

    public bool ShowSearch { get; set; }

    public bool ShowIcons { get; set; } = true;

    public bool ShowBadges { get; set; } = true;

    public bool ShowBackButton { get; set; }

    public bool ShowForwardButton { get; set; }

    public bool ShowBreadcrumbs { get; set; }

    public double ItemSpacing { get; set; } = 4;

    public double Indent { get; set; } = 16;

    public bool InitiallyCollapsed { get; set; }

    public bool CloseOnNavigate { get; set; }

    public string ItemColor { get; set; } = "#263A5B";

    public string HoverColor { get; set; } = "#35507C";

    public string ActiveColor { get; set; } = "#2F7DE1";

    public string BorderColor { get; set; } = "#3D4A5D";

    public double BorderWidth { get; set; } = 1;
}
