/*
 * Validate yields one check per connection on the screen, looking component definitions up through
 * IndustrialComponentLibrary. Check tests a single connection in a fixed order and returns the
 * first failure, so a connection reports at most one diagnostic. Resolve turns a connection into
 * port anchors and a route without running Check, and the list overload drops connections it
 * cannot anchor. Occupants supplies the per-port connection count that Check's capacity test uses.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Resolves process connections of a screen against the component instances and ports they join,
/// and routes the resolved ones.
/// </summary>
public static class ProcessConnectionResolver
{
    /// <summary>
    /// Because this is an iterator, the null checks run only when enumeration starts, not when
    /// Validate is called.
    /// </summary>
    public static IEnumerable<ProcessConnectionCheck> Validate(MetaProject project, ScreenDefinition screen)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(screen);
        foreach (var connection in screen.Connections)
            yield return Check(screen, connection, id => IndustrialComponentLibrary.Find(project, id));
    }

    public static ProcessConnectionCheck Check(
        ScreenDefinition screen,
        ProcessConnectionDefinition connection,
        Func<string, ComponentDefinition?> find)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(find);

        // Only node ids are compared, so joining two different ports of the same instance also
        // fails here.
        if (string.Equals(connection.From.NodeId, connection.To.NodeId, StringComparison.Ordinal))
            return Fail(ProcessConnectionDiagnostics.SelfLinkInvalid,
                $"Process connection '{connection.Id}' joins '{connection.From.NodeId}' to itself.");

        // Slots fill in From, To order. Any failure returns from inside the loop, so after it both
        // ports are non-null, which the ! operators below rely on.
        var ends = new (ProcessPortReference Reference, ComponentPortDefinition? Port)[2];
        var index = 0;
        foreach (var reference in new[] { connection.From, connection.To })
        {
            var node = screen.FindNode(reference.NodeId);
            if (node is null)
                return Fail(ProcessConnectionDiagnostics.NodeNotFound,
                    $"Process connection '{connection.Id}' refers to '{reference.NodeId}', which is not on screen '{screen.Id}'.");
            // A node that is not a component instance and a node whose definition the lookup
            // cannot find both give Dangling rather than NodeNotFound.
            if (node is not ComponentInstanceNode instance || find(instance.DefinitionId) is not { } definition)
                return Fail(ProcessConnectionDiagnostics.Dangling,
                    $"Process connection '{connection.Id}' ends at '{reference.NodeId}', which is not an instance of a known component.");
            var port = ProcessPortResolver.Port(definition, reference.PortId);
            if (port is null)
                return Fail(ProcessConnectionDiagnostics.PortNotFound,
                    $"Process connection '{connection.Id}' refers to port '{reference}', but component '{definition.Id}' has no port '{reference.PortId}'. " +
                    $"Ports: {(definition.Ports.Count == 0 ? "none" : string.Join(", ", definition.Ports.Select(item => item.Id)))}.");
            ends[index++] = (reference, port);
        }

        var from = ends[0].Port!;
        var to = ends[1].Port!;
        // Kinds must match exactly. The From end may have any direction except Input, and the To
        // end any direction except Output.
        if (from.Kind != to.Kind
            || from.Direction == ComponentPortDirection.Input
            || to.Direction == ComponentPortDirection.Output)
            return Fail(ProcessConnectionDiagnostics.PortIncompatible,
                $"Process connection '{connection.Id}' cannot join {from.Kind} {from.Direction} port '{connection.From}' " +
                $"to {to.Kind} {to.Direction} port '{connection.To}'.");

        foreach (var (reference, port) in ends)
        {
            // The count leaves out the connection being checked, so re-checking a saved connection
            // does not count itself. Example: MaxConnections 1 and the port already used by A;
            // checking A gives 0 and passes; checking a new B gives 1 >= 1 and fails. A
            // MaxConnections of zero or less skips the limit.
            var others = Occupants(screen, reference.NodeId, reference.PortId)
                .Count(id => !string.Equals(id, connection.Id, StringComparison.Ordinal));
            if (port!.MaxConnections > 0 && others >= port.MaxConnections)
                return Fail(ProcessConnectionDiagnostics.PortOccupied,
                    $"Port '{reference}' already carries {others} connection(s); it accepts {port.MaxConnections}.");
        }

        // NaN and infinities fail IsFinite, and zero or negative values fail the second test.
        if (!double.IsFinite(connection.Thickness) || connection.Thickness <= 0)
            return Fail(ProcessConnectionDiagnostics.RouteInvalid,
                $"Process connection '{connection.Id}' needs a positive thickness.");
        // In other route modes the waypoints are kept but not validated.
        if (connection.RouteMode == ProcessRouteMode.Manual
            && !ProcessRouteRouter.TryValidateWaypoints(connection.ManualWaypoints, out var error))
            return Fail(ProcessConnectionDiagnostics.RouteInvalid, $"Process connection '{connection.Id}': {error}");

        return ProcessConnectionCheck.Success;
    }

    /// <summary>
    /// Null means only that an end could not be anchored. Incompatible, over-capacity or badly
    /// sized connections are still routed, so run Check first where that matters.
    /// </summary>
    public static ResolvedProcessConnection? Resolve(
        ScreenDefinition screen,
        ProcessConnectionDefinition connection,
        Func<string, ComponentDefinition?> find)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(find);

        var from = Anchor(screen, connection.From, find);
        var to = Anchor(screen, connection.To, find);
        if (from is null || to is null)
            return null;
        var route = ProcessRouteRouter.Route(from, to, connection.RouteMode, connection.ManualWaypoints);
        return new ResolvedProcessConnection(
            connection.Id,
            from,
            to,
            connection.RouteMode,
            route,
            connection.Thickness,
            connection.State,
            connection.Medium,
            connection.ShowFlow,
            connection.FlowDirection);
    }

    /// <summary>
    /// find is not checked here. The inner Resolve throws on the first connection, so a screen with
    /// no connections never throws for a null find.
    /// </summary>
    public static IReadOnlyList<ResolvedProcessConnection> Resolve(
        ScreenDefinition screen,
        Func<string, ComponentDefinition?> find)
    {
        ArgumentNullException.ThrowIfNull(screen);
        return screen.Connections
            .Select(connection => Resolve(screen, connection, find))
            .OfType<ResolvedProcessConnection>()
            .ToArray();
    }

    /// <summary>Ids of the connections on the screen that end at the given port.</summary>
    public static IReadOnlyList<string> Occupants(ScreenDefinition screen, string nodeId, string portId)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // A connection is listed once even if it touches the port at both ends, because each
        // connection is tested once.
        return screen.Connections
            .Where(connection => Touches(connection.From) || Touches(connection.To))
            .Select(connection => connection.Id)
            .ToArray();

        bool Touches(ProcessPortReference end)
            => string.Equals(end.NodeId, nodeId, StringComparison.Ordinal)
                && string.Equals(end.PortId, portId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Repeats Check's node and definition lookup, but yields null where Check would give a
    /// diagnostic.
    /// </summary>
    private static ProcessPortAnchor? Anchor(
        ScreenDefinition screen,
        ProcessPortReference reference,
        Func<string, ComponentDefinition?> find)
        => screen.FindNode(reference.NodeId) is ComponentInstanceNode instance
            && find(instance.DefinitionId) is { } definition
                ? ProcessPortResolver.Anchor(instance, definition, reference.PortId)
                : null;

    private static ProcessConnectionCheck Fail(string code, string message) => new(false, code, message);
}
