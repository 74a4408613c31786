namespace DrareTor.ProjectModel;

/// <summary>Screen position of a component port and the side it faces.</summary>
public sealed record ProcessPortAnchor(string NodeId, string PortId, double X, double Y, ComponentPortAnchor Anchor)
{
    /// <summary>Unit vector pointing away from the component; (0,0) when the port faces no side.</summary>
    public (double X, double Y) Outward => Anchor switch
    {
        ComponentPortAnchor.Left => (-1, 0),
        ComponentPortAnchor.Right => (1, 0),
        ComponentPortAnchor.Top => (0, -1),
        ComponentPortAnchor.Bottom => (0, 1),
        _ => (0, 0)
    };
}
