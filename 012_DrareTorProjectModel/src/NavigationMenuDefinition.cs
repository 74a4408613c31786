/*
 * Describes a navigation menu's layout, visible features and colours and sizes, and holds its
 * items. Every appearance setting has a default, so a menu built from just an id and name is
 * complete.
 */
namespace DrareTor.ProjectModel;

public sealed class NavigationMenuDefinition
{
    /// <summary>
    /// Unlike NavigationItemDefinition, a null or blank name throws here.
    /// </summary>
    public NavigationMenuDefinition(string id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Id = id;
        Name = name;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public NavigationPresentation Presentation { get; set; } = NavigationPresentation.Compact;
    public NavigationOrientation Orientation { get; set; } = NavigationOrientation.Vertical;
    public NavigationSubmenuMode SubmenuMode { get; set; } = NavigationSubmenuMode.Flyout;
    public bool ShowSearch { get; set; }
    public bool ShowBackButton { get; set; }
    public bool ShowForwardButton { get; set; }
    public bool ShowBreadcrumbs { get; set; }
    public bool ShowIcons { get; set; } = true;
    public bool ShowBadges { get; set; } = true;
    /// <summary>
    /// Colours are kept as "#RRGGBB" text and are not parsed or validated in this class.
    /// </summary>
    public string BackgroundColor { get; set; } = "#15212A";
    public string ItemColor { get; set; } = "#263A5B";
    public string HoverColor { get; set; } = "#35507C";
    public string ActiveColor { get; set; } = "#2F7DE1";
    public string TextColor { get; set; } = "#EEF1F8";
    public string BorderColor { get; set; } = "#3D4A5D";
    /// <summary>
    /// Sizes are plain doubles with no range checks here.
    /// </summary>
    public double BorderWidth { get; set; } = 1d;
    public double CornerRadius { get; set; } = 4d;
    public double ItemSpacing { get; set; } = 4d;
    public double Indent { get; set; } = 16d;
    /// <summary>
    /// Items is one flat list; each item carries its own ParentId and Order values.
    /// </summary>
    public IList<NavigationItemDefinition> Items { get; } = new List<NavigationItemDefinition>();
}
