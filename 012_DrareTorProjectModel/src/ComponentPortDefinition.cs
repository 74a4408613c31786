/*
 * Plain settable data for one component port: id, labels, kind, direction and anchor, a connection
 * limit that starts at one, and a position with an angle.
 */
namespace DrareTor.ProjectModel;

/// <summary>A connection point of a component, in view-box coordinates.</summary>
public sealed class ComponentPortDefinition
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ComponentPortKind Kind { get; set; }
    public ComponentPortDirection Direction { get; set; }
    public ComponentPortAnchor Anchor { get; set; }
    public int MaxConnections { get; set; } = 1;
    public double X { get; set; }
    public double Y { get; set; }
    public double Angle { get; set; }
}
