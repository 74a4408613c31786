namespace DrareTor.ProjectModel;


/// <summary>Routing strategy for a process connection.</summary>
public enum ProcessRouteMode
{
    /// <summary>Deterministic orthogonal route, stored as its points.</summary>
    Orthogonal,
    /// <summary>Direct two-point segment.</summary>
    Direct,
    /// <summary>User-edited intermediate points.</summary>
    Manual,
}
