/*
 * Holds the editable description of one process pipe: the two port references it joins, how it is
 * routed and drawn, and the waypoints for manual routing. ProcessConnectionResolver checks and
 * resolves it against the screen's nodes.
 */
namespace DrareTor.ProjectModel;

/// <summary>A process pipe between two ports of two component instances on a screen.</summary>
public sealed class ProcessConnectionDefinition
{
    public ProcessConnectionDefinition(string id, string fromNodeId, string fromPortId, string toNodeId, string toPortId)
    {
        // Only the id is checked here; node and port ids pass straight into ProcessPortReference.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        From = new ProcessPortReference(fromNodeId, fromPortId);
        To = new ProcessPortReference(toNodeId, toPortId);
    }

    public string Id { get; set; }
    public ProcessPortReference From { get; set; }
    public ProcessPortReference To { get; set; }
    public ProcessRouteMode RouteMode { get; set; } = ProcessRouteMode.Orthogonal;
    /// <summary>
    /// The default of 8 passes the resolver's rule that thickness is finite and positive.
    /// </summary>
    public double Thickness { get; set; } = 8;
    public string State { get; set; } = "Unknown";
    public string Medium { get; set; } = "Other";
    public bool ShowFlow { get; set; }
    public string FlowDirection { get; set; } = "forward";
    /// <summary>
    /// The resolver reads these waypoints only when RouteMode is Manual.
    /// </summary>
    public IList<ProcessWaypoint> ManualWaypoints { get; } = new List<ProcessWaypoint>();
}
