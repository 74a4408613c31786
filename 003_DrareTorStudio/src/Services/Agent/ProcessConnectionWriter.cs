/*
 * Edits one process pipe connection through text: TrySet trims and lowercases a property name,
 * parses the value into the matching field and rejects bad input before any field changes.
 * TrySetValidated wraps TrySet with a snapshot from Copy, a resolution check by
 * ProcessConnectionResolver and an in-place Restore when the edited connection no longer resolves.
 * TryAddValidated runs the same check before putting a copy of a new connection on the screen.
 * Read and DescribeWaypoints give text that TrySet and TryParseWaypoints take back, and
 * TryParseWaypoints runs its result through the router's own waypoint check.
 */
using System.Globalization;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Reads and changes a <see cref="ProcessConnectionDefinition"/>'s properties by name, and adds or
/// edits a connection only while its endpoints still resolve.
/// </summary>
public static class ProcessConnectionWriter
{
    /// <summary>The editable property names.</summary>
    public static IReadOnlyList<string> EditableProperties { get; } =
    [
        FromNodeProperty,
        FromPortProperty,
        ToNodeProperty,
        ToPortProperty,
        RouteModeProperty,
        WaypointsProperty,
        ThicknessProperty,
        StateProperty,
        MediumProperty,
        ShowFlowProperty,
        FlowDirectionProperty,
    ];

    /// <summary>
    /// TrySet matches these names after lowercasing, so "FromNode" reaches the same case as
    /// "fromNode". EditableProperties can use them above their declaration because const values are
    /// fixed at compile time.
    /// </summary>
    public const string FromNodeProperty = "fromNode";
    public const string FromPortProperty = "fromPort";
    public const string ToNodeProperty = "toNode";
    public const string ToPortProperty = "toPort";
    public const string RouteModeProperty = "routeMode";
    public const string WaypointsProperty = "manualWaypoints";
    public const string ThicknessProperty = "thickness";
    public const string StateProperty = "state";
    public const string MediumProperty = "medium";
    public const string ShowFlowProperty = "showFlow";
    public const string FlowDirectionProperty = "flowDirection";

    /// <summary>An independent copy of a connection, for rollback after a rejected change.</summary>
    public static ProcessConnectionDefinition Copy(ProcessConnectionDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var copy = new ProcessConnectionDefinition(source.Id, source.From.NodeId, source.From.PortId, source.To.NodeId, source.To.PortId)
        {
            RouteMode = source.RouteMode,
            Thickness = source.Thickness,
            State = source.State,
            Medium = source.Medium,
            ShowFlow = source.ShowFlow,
            FlowDirection = source.FlowDirection,
        };
        // Each waypoint is rebuilt as a new ProcessWaypoint, so later changes to the source's
        // waypoint list do not reach the copy. The Id is carried over, so the copy stands for the
        // same connection.
        foreach (var point in source.ManualWaypoints)
        {
            copy.ManualWaypoints.Add(new ProcessWaypoint(point.X, point.Y));
        }

        return copy;
    }

    /// <summary>A property's current value in the same text form <see cref="TrySet"/> accepts.</summary>
    public static string Read(ProcessConnectionDefinition connection, string property) =>
        property.ToLowerInvariant() switch
        {
            "fromnode" => connection.From.NodeId,
            "fromport" => connection.From.PortId,
            "tonode" => connection.To.NodeId,
            "toport" => connection.To.PortId,
            "routemode" => connection.RouteMode.ToString(),
            "manualwaypoints" => DescribeWaypoints(connection),
            "thickness" => connection.Thickness.ToString(CultureInfo.InvariantCulture),
            "state" => connection.State,
            "medium" => connection.Medium,
            "showflow" => connection.ShowFlow ? bool.TrueString : bool.FalseString,
            "flowdirection" => connection.FlowDirection,
            _ => string.Empty,
        };

    /// <summary>
    /// False with <paramref name="error"/> set when the property does not exist or the value cannot be
    /// converted to it. <paramref name="connection"/> is left unchanged then.
    /// </summary>
    public static bool TrySet(ProcessConnectionDefinition connection, string property, string value, out string error)
    {
        ArgumentNullException.ThrowIfNull(connection);
        error = string.Empty;
        // A null value is handled as empty text: the endpoint cases reject it, medium falls back
        // to "Other" and the waypoint case reads it as no waypoints.
        var text = value ?? string.Empty;
        // " RouteMode " reaches "routemode" because the name is trimmed and lowercased first; a
        // null name reaches the default case.
        switch (property?.Trim().ToLowerInvariant())
        {
            case "fromnode":
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Fail("An endpoint needs a component instance id.", out error);
                }

                // The with-expression replaces only the node id and keeps the endpoint's port id,
                // and the trimmed text is what gets stored.
                connection.From = connection.From with { NodeId = text.Trim() };
                return true;
            case "fromport":
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Fail("An endpoint needs a port id.", out error);
                }

                connection.From = connection.From with { PortId = text.Trim() };
                return true;
            case "tonode":
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Fail("An endpoint needs a component instance id.", out error);
                }

                connection.To = connection.To with { NodeId = text.Trim() };
                return true;
            case "toport":
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Fail("An endpoint needs a port id.", out error);
                }

                connection.To = connection.To with { PortId = text.Trim() };
                return true;
            case "routemode":
                if (!Enum.TryParse<ProcessRouteMode>(text.Trim(), ignoreCase: true, out var mode))
                {
                    return Fail($"'{text}' is not a route mode. Use one of: {string.Join(", ", Enum.GetNames<ProcessRouteMode>())}.", out error);
                }

                connection.RouteMode = mode;
                return true;
            // "waypoints" also works as a name for manualWaypoints, although EditableProperties
            // does not list it.
            case "waypoints":
            case "manualwaypoints":
                // "x,y x,y ..." -- pairs separated by whitespace or semicolons.
                if (!TryParseWaypoints(text, out var waypoints, out error))
                {
                    return false;
                }

                // The list is cleared only after the whole text has parsed, so a bad pair leaves
                // the existing waypoints as they were.
                connection.ManualWaypoints.Clear();
                foreach (var point in waypoints)
                {
                    connection.ManualWaypoints.Add(point);
                }
                return true;
            case "thickness":
                // "2.5" gives 2.5. "0", "-1", "NaN" and "Infinity" are rejected because the
                // thickness must be finite and above zero, and "1,5" fails because
                // NumberStyles.Float allows no thousands separator.
                if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var thickness)
                    || !double.IsFinite(thickness) || thickness <= 0d)
                {
                    return Fail($"'{text}' is not a pipe thickness. A thickness is a positive number of screen units.", out error);
                }

                connection.Thickness = thickness;
                return true;
            case "state":
                // The text is accepted when IndustrialStateStyles.Parse recognises it, or when it
                // is "Unknown" in any letter case. The trimmed text is stored as typed, so
                // "unknown" stays lowercase.
                if (IndustrialStateStyles.Parse(text) is null
                    && !string.Equals(text.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    return Fail($"'{text}' is not an industrial state. Use one of: {string.Join<IndustrialState>(", ", IndustrialStateStyles.All)}.", out error);
                }

                connection.State = text.Trim();
                return true;
            case "medium":
                // Blank text becomes "Other", and any other text is stored trimmed without a
                // check.
                connection.Medium = string.IsNullOrWhiteSpace(text) ? "Other" : text.Trim();
                return true;
            case "showflow":
                if (!PropertyBindingSemantics.TryParseBoolean(text, out var show))
                {
                    return Fail($"'{text}' is not true or false.", out error);
                }

                connection.ShowFlow = show;
                return true;
            case "flowdirection":
                // Either spelling is stored in lowercase, so "Reverse" is saved as "reverse".
                if (string.Equals(text.Trim(), "forward", StringComparison.OrdinalIgnoreCase))
                {
                    connection.FlowDirection = "forward";
                    return true;
                }

                if (string.Equals(text.Trim(), "reverse", StringComparison.OrdinalIgnoreCase))
                {
                    connection.FlowDirection = "reverse";
                    return true;
                }

                return Fail($"'{text}' is not a flow direction. Use 'forward' or " +
                            "'reverse'.", out error);
            case "id":
                // The id is named here so that it gets its own reason instead of the generic
                // unknown-property message.
                return Fail("A connection's id cannot be changed: it is the identity the change set and the project refer to.", out error);
            default:
                return Fail($"A process connection has no property '{property}'. Editable properties: {string.Join(", ", EditableProperties)}.", out error);
        }
    }

    public static string DescribeEndpoints(ScreenDefinition screen, ProcessConnectionDefinition connection) =>
        $"{connection.From} → {connection.To}";

    /// <summary>
    /// Applies a property change and then checks the connection still resolves; a change that does not
    /// is rolled back and reported, so a pipe is never left half-edited.
    /// </summary>
    public static bool TrySetValidated(
        ScreenDefinition screen,
        ProcessConnectionDefinition connection,
        string property,
        string value,
        Func<string, ComponentDefinition> findDefinition,
        out string error)
    {
        // The snapshot comes before TrySet because TrySet changes the instance directly. When
        // TrySet itself fails, nothing has changed and no restore is needed.
        var before = Copy(connection);
        if (!TrySet(connection, property, value, out error)) return false;
        var check = ProcessConnectionResolver.Check(screen, connection, findDefinition);
        if (check.Ok) return true;
        // The old values are written back into the same instance instead of swapping the object,
        // so every reference to this connection sees them again.
        Restore(connection, before);
        error = check.Message;
        return false;
    }

    /// <summary>
    /// Adds a copy of <paramref name="connection"/> to the screen once its endpoints resolve; an
    /// unresolvable one is rejected with the reason.
    /// </summary>
    public static bool TryAddValidated(
        ScreenDefinition screen,
        ProcessConnectionDefinition connection,
        Func<string, ComponentDefinition> findDefinition,
        out string error)
    {
        // The check runs against the caller's object, and the screen is left untouched when it
        // fails.
        var check = ProcessConnectionResolver.Check(screen, connection, findDefinition);
        if (!check.Ok)
        {
            error = check.Message;
            return false;
        }
        // A copy is stored, so later changes to the caller's object do not reach the screen.
        screen.Connections.Add(Copy(connection));
        error = string.Empty;
        return true;
    }

    private static void Restore(ProcessConnectionDefinition target, ProcessConnectionDefinition source)
    {
        // Every field TrySet can change is written back. Id is not, because TrySet never changes
        // it.
        target.From = source.From;
        target.To = source.To;
        target.RouteMode = source.RouteMode;
        target.Thickness = source.Thickness;
        target.State = source.State;
        target.Medium = source.Medium;
        target.ShowFlow = source.ShowFlow;
        target.FlowDirection = source.FlowDirection;
        // The waypoints are rebuilt as new instances, so target and source do not share
        // ProcessWaypoint objects.
        target.ManualWaypoints.Clear();
        foreach (var point in source.ManualWaypoints)
        {
            target.ManualWaypoints.Add(new ProcessWaypoint(point.X, point.Y));
        }
    }

    /// <summary>Waypoints as the editor's "x,y x,y" text.</summary>
    public static string DescribeWaypoints(ProcessConnectionDefinition connection) =>
        string.Join(' ', connection.ManualWaypoints.Select(point =>
            string.Create(CultureInfo.InvariantCulture, $"{point.X},{point.Y}")));

    /// <summary>
    /// Pairs are split on spaces, semicolons and line breaks (not tabs), and each pair at its first
    /// comma. For example, "0,0;100,50" gives (0,0) and (100,50). A space next to a comma breaks
    /// the pair: "10, 20" becomes "10," and "20", and "10," fails because its second part is empty.
    /// </summary>
    public static bool TryParseWaypoints(string text, out IReadOnlyList<ProcessWaypoint> waypoints, out string error)
    {
        error = string.Empty;
        var parsed = new List<ProcessWaypoint>();
        // Empty or whitespace text gives an empty list, which still goes through the router's
        // check below.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length > 0)
        {
            foreach (var pair in trimmed.Split((char[])[' ', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A limit of two parts turns "1,2,3" into "1" and "2,3". "2,3" does not parse, so
                // a pair with three numbers is rejected.
                var parts = pair.Split(',', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    || !double.IsFinite(x) || !double.IsFinite(y))
                {
                    // On failure the out list holds the pairs parsed before the bad one, and
                    // TrySet does not use it when the result is false.
                    waypoints = parsed;
                    error = $"'{pair}' is not a waypoint. Write waypoints as 'x,y x,y', with finite coordinates.";
                    return false;
                }

                parsed.Add(new ProcessWaypoint(x, y));
            }
        }

        // The same check the router applies.
        if (!ProcessRouteRouter.TryValidateWaypoints(parsed, out var validationError))
        {
            waypoints = parsed;
            error = validationError;
            return false;
        }

        waypoints = parsed;
        return true;
    }

    /// <summary>
    /// Setting the error and returning false together lets each TrySet case end in a single return.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}
