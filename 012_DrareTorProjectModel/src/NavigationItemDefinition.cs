/*
 * Describes one navigation entry by kind, target, order and optional parent, with expression
 * strings for visibility and enablement.
 */
namespace DrareTor.ProjectModel;

public sealed class NavigationItemDefinition
{
    public NavigationItemDefinition(string id, string name, NavigationItemKind kind)
    {
        // Only the id is validated. A null name becomes an empty string instead of throwing.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Name = name ?? string.Empty;
        Kind = kind;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// ParentId has no initializer and stays null until set.
    /// </summary>
    public string ParentId { get; set; }
    public NavigationItemKind Kind { get; set; }
    public string Target { get; set; } = string.Empty;
    public int Order { get; set; }
    public string IconAssetId { get; set; } = string.Empty;
    public string BadgeSource { get; set; } = string.Empty;
    public string VisibleExpression { get; set; } = string.Empty;
    public string EnabledExpression { get; set; } = string.Empty;
}
