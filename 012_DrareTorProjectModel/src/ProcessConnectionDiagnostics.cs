namespace DrareTor.ProjectModel;


/// <summary>ProcessConnectionDiagnostics.</summary>
public static class ProcessConnectionDiagnostics
{
    /// <summary>NodeNotFound.</summary>
    public const string NodeNotFound = "PROCESS_CONNECTION_NODE_NOT_FOUND";

    /// <summary>PortNotFound.</summary>
    public const string PortNotFound = "PROCESS_CONNECTION_PORT_NOT_FOUND";

    /// <summary>PortIncompatible.</summary>
    public const string PortIncompatible = "PROCESS_CONNECTION_PORT_INCOMPATIBLE";

    /// <summary>PortOccupied.</summary>
    public const string PortOccupied = "PROCESS_CONNECTION_PORT_OCCUPIED";

    /// <summary>SelfLinkInvalid.</summary>
    public const string SelfLinkInvalid = "PROCESS_CONNECTION_SELF_LINK_INVALID";

    /// <summary>RouteInvalid.</summary>
    public const string RouteInvalid = "PROCESS_CONNECTION_ROUTE_INVALID";

    /// <summary>Dangling.</summary>
    public const string Dangling = "PROCESS_CONNECTION_DANGLING";
}
