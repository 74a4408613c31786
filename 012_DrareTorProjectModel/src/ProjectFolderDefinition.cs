/*
 * Describes one folder in a project tree: an id and name checked only by the constructor, the area
 * it belongs to, optional parent, device and connection links, and a sort order.
 */
namespace DrareTor.ProjectModel;

public sealed class ProjectFolderDefinition
{
    public ProjectFolderDefinition(string id, string name, ProjectFolderArea area)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name;
        Area = area;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public ProjectFolderArea Area { get; set; }
    public string? ParentId { get; set; }
    public string? DeviceId { get; set; }
    public string? ConnectionId { get; set; }
    public int Order { get; set; }
}
