/*
 * Validates a request that joins two component ports on a screen of the session's draft, records
 * it through Apply, and answers with the resolved anchors and route. The same code also holds
 * read-back helpers for connections, placed components and their ports, and the component library
 * listing. Requests are checked in a fixed order and the first failure returns a Fail result, so
 * nothing is recorded until every check has passed. ProcessConnectionResolver and
 * ProcessPortResolver turn stored node and port ids into screen coordinates.
 * IndustrialComponentLibrary supplies definitions, with builtins kept in a catalogue of their own
 * beside the project's components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The tool surface an agent driver calls against a session's draft project.
/// </summary>
public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// Checks run in this order: screen id, both ends, route mode, screen existence, waypoints,
    /// parameters, then the resolver's check of the finished connection. Only after all of them
    /// pass is the operation handed to Apply, so a failure at any step leaves the draft untouched.
    /// </summary>
    private ProjectAgentToolResult ConnectProcessPorts(
        AgentSession session,
        ProjectAgentTool tool,
        JsonElement arguments)
    {
        var request = Read<ConnectProcessPortsRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.ScreenId))
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'screenId' argument is required.");
        // The null-conditional on From makes IsNullOrWhiteSpace see null when 'from' is absent,
        // and the || short-circuits, so From.PortId is never read on a missing object.
        if (string.IsNullOrWhiteSpace(request.From?.NodeId) || string.IsNullOrWhiteSpace(request.From.PortId))
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "'from' needs both a nodeId and a portId, for example { \"nodeId\": \"valve_xv101\", \"portId\": \"outlet\" }.");
        if (string.IsNullOrWhiteSpace(request.To?.NodeId) || string.IsNullOrWhiteSpace(request.To.PortId))
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "'to' needs both a nodeId and a portId, for example { \"nodeId\": \"instrument_pt101\", \"portId\": \"inlet\" }.");

        // An absent or blank routeMode keeps Orthogonal. A given value is trimmed and matched
        // case-insensitively, so " manual " and "MANUAL" both select a member named Manual if the
        // enum has one. The error lists every enum name.
        var routeMode = ProcessRouteMode.Orthogonal;
        if (!string.IsNullOrWhiteSpace(request.RouteMode)
            && !Enum.TryParse(request.RouteMode.Trim(), ignoreCase: true, out routeMode))
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                $"routeMode '{request.RouteMode}' is not supported. Use one of: {string.Join(", ", Enum.GetNames<ProcessRouteMode>())}.");
        }

        // The screen is looked up in the session's draft project, so screens added earlier in the
        // same change set are found.
        var screen = ProjectFor(session).FindScreen(request.ScreenId);
        if (screen is null)
            return ProjectAgentToolResult.Fail("unknown_screen", $"Screen '{request.ScreenId}' does not exist in this session's draft.");

        // An explicit connectionId is trimmed and used as given; otherwise one is derived from the
        // two ends. Thickness and RouteMode are set before the parameter loop, so a parameter that
        // TrySet maps onto them replaces these starting values.
        var connection = new ProcessConnectionDefinition(
            string.IsNullOrWhiteSpace(request.ConnectionId)
                ? NewConnectionId(screen, request.From.NodeId, request.From.PortId, request.To.NodeId, request.To.PortId)
                : request.ConnectionId.Trim(),
            request.From.NodeId.Trim(),
            request.From.PortId.Trim(),
            request.To.NodeId.Trim(),
            request.To.PortId.Trim())
        {
            RouteMode = routeMode,
            Thickness = 8
        };

        // Waypoints are added in request order. One waypoint missing x or y fails the whole call;
        // the partly built connection is simply dropped.
        foreach (var point in request.ManualWaypoints ?? [])
        {
            if (point.X is null || point.Y is null)
                return ProjectAgentToolResult.Fail("invalid_arguments", "Every manual waypoint needs an x and a y.");
            connection.ManualWaypoints.Add(new ProcessWaypoint(point.X.Value, point.Y.Value));
        }

        // Parameters are applied one at a time and the first one TrySet rejects ends the call with
        // its error text.
        foreach (var parameter in request.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (!ProcessConnectionWriter.TrySet(connection, parameter.Key, parameter.Value, out var error))
                return ProjectAgentToolResult.Fail("invalid_arguments", error!);
        }

        // The resolver judges the connection against the screen, looking each component up by id.
        // Its Code and Message go back to the caller unchanged, so the agent sees the resolver's
        // own reason.
        var problem = ProcessConnectionResolver.Check(
            screen,
            connection,
            id => IndustrialComponentLibrary.Find(_commands.ProjectFor(session.ActiveChangeSetId), id));
        if (!problem.Ok)
            return ProjectAgentToolResult.Fail(problem.Code, problem.Message);

        // The factory receives the request and captures the validated connection, so the recorded
        // operation carries the connection as built here rather than a rebuilt copy.
        var applied = Apply(session, tool, arguments, request, value => new AgentOperation
        {
            Kind = nameof(ConnectProcessPorts),
            Tool = tool.Name,
            ScreenId = value.ScreenId,
            ConnectionId = connection.Id,
            ProcessConnection = connection
        });
        // Apply's own failure result is returned as it is.
        if (!applied.Success)
            return applied;

        // Anchors and route are resolved again from the session's project after Apply. GetProperty
        // throws if Apply's data has no "entry" property, so this relies on Apply returning one on
        // success.
        return ProjectAgentToolResult.Ok(new
        {
            screenId = screen.Id,
            scene = "draft",
            connectionId = connection.Id,
            from = new { nodeId = connection.From.NodeId, portId = connection.From.PortId },
            to = new { nodeId = connection.To.NodeId, portId = connection.To.PortId },
            routeMode = connection.RouteMode.ToString().ToLowerInvariant(),
            resolvedAnchors = ResolvedAnchors(ProjectFor(session), screen, connection),
            resolvedRoute = ResolvedRoute(ProjectFor(session), screen, connection),
            visual = VisualParameters(connection),
            entry = applied.Data!.Value.GetProperty("entry"),
            note = "The connection stores which ports are joined, not where the pipe runs. Moving, resizing or turning either component updates the route; the connection itself stays the same.",
            nextSteps = new[]
            {
                "CreateBinding for the components' own slots (State, Value) if they need data.",
                "ArrangeNodes to lay the screen out; the pipes follow.",
                "AnalyzeScreenLayout to see whether a pipe crosses something, then move it or set a manual route.",
                "RenderScreenPreview, then ValidateChangeSet and BuildProject."
            }
        });
    }


    /// <summary>
    /// The base id joins the parts with underscores, e.g.
    /// "conn_valve_xv101_outlet_instrument_pt101_inlet". NextId also receives every existing
    /// connection id on the screen, so it can pick a name that does not clash with them.
    /// </summary>
    private static string NewConnectionId(ScreenDefinition screen, string fromNode, string fromPort, string toNode, string toPort)
        => SceneNodeFactory.NextId(
            string.Join('_', "conn", fromNode, fromPort, toNode, toPort),
            screen.Connections.Select(item => item.Id));

    /// <summary>
    /// Where the connection's ends resolve to on the screen.
    /// </summary>
    private static object ResolvedAnchors(MetaProject project, ScreenDefinition screen, ProcessConnectionDefinition connection)
    {
        // When the connection cannot be resolved, both from and to come back null but keep their
        // keys, so the response has the same shape either way.
        var resolved = ProcessConnectionResolver.Resolve(
            screen,
            connection,
            id => IndustrialComponentLibrary.Find(project, id));

        return new
        {
            from = resolved is null ? null : new
            {
                nodeId = resolved.From.NodeId,
                portId = resolved.From.PortId,
                x = resolved.From.X,
                y = resolved.From.Y,
                anchor = resolved.From.Anchor.ToString()
            },
            to = resolved is null ? null : new
            {
                nodeId = resolved.To.NodeId,
                portId = resolved.To.PortId,
                x = resolved.To.X,
                y = resolved.To.Y,
                anchor = resolved.To.Anchor.ToString()
            }
        };
    }

    /// <summary>
    /// The points the pipe runs through on the screen.
    /// </summary>
    private static object? ResolvedRoute(MetaProject project, ScreenDefinition screen, ProcessConnectionDefinition connection)
    {
        var resolved = ProcessConnectionResolver.Resolve(
            screen,
            connection,
            id => IndustrialComponentLibrary.Find(project, id));

        // Null, not an empty array, when the connection does not resolve; a resolved route keeps
        // the resolver's point order.
        return resolved?.Route.Select(point => new { x = point.X, y = point.Y }).ToArray();
    }

    /// <summary>What the pipe looks like, as opposed to what it connects.</summary>
    private static object VisualParameters(ProcessConnectionDefinition connection)
        => new
        {
            thickness = connection.Thickness,
            state = connection.State,
            medium = connection.Medium,
            showFlow = connection.ShowFlow,
            flowDirection = connection.FlowDirection,
            manualWaypoints = connection.ManualWaypoints.Select(point => new { x = point.X, y = point.Y }).ToArray()
        };

    /// <summary>
    /// Reports the connection's stored settings together with what it resolves to now. Returns null
    /// for a null connection, so callers can pass a failed lookup straight in.
    /// </summary>
    private static object? ConnectionReadBack(MetaProject project, ScreenDefinition screen, ProcessConnectionDefinition? connection)
    {
        if (connection is null)
            return null;

        var resolved = ProcessConnectionResolver.Resolve(
            screen,
            connection,
            id => IndustrialComponentLibrary.Find(project, id));
        // Check runs only when Resolve fails, to say why the pipe cannot be drawn. A resolved
        // connection gets no problem entry, and so does a check that passes.
        var problem = resolved is null
            ? ProcessConnectionResolver.Check(screen, connection, id => IndustrialComponentLibrary.Find(project, id))
            : null;

        return new
        {
            id = connection.Id,
            kind = "ProcessConnection",
            from = new { nodeId = connection.From.NodeId, portId = connection.From.PortId },
            to = new { nodeId = connection.To.NodeId, portId = connection.To.PortId },
            routeMode = connection.RouteMode.ToString().ToLowerInvariant(),
            thickness = connection.Thickness,
            state = connection.State,
            medium = connection.Medium,
            showFlow = connection.ShowFlow,
            flowDirection = connection.FlowDirection,
            manualWaypoints = connection.ManualWaypoints.Select(point => new { x = point.X, y = point.Y }).ToArray(),
            resolvedAnchors = resolved is null ? null : new
            {
                from = new { x = resolved.From.X, y = resolved.From.Y, anchor = resolved.From.Anchor.ToString() },
                to = new { x = resolved.To.X, y = resolved.To.Y, anchor = resolved.To.Anchor.ToString() }
            },
            resolvedRoute = resolved?.Route.Select(point => new { x = point.X, y = point.Y }).ToArray(),
            drawable = resolved is not null,
            problem = problem is { Ok: false } ? new { code = problem.Code, message = problem.Message } : null
        };
    }

    /// <summary>
    /// Everything an engineer would see when they select a placed component:
    /// its version, the parameters on offer with the value it currently has,
    /// the ports a connection can name and its command mappings.
    /// </summary>
    private static object? ComponentReadBack(MetaProject project, ScreenDefinition screen, SceneNode node)
    {
        // Nodes other than component instances have no component read-back. An instance whose
        // definition is gone returns only its definition id, flagged as unresolved.
        if (node is not ComponentInstanceNode instance)
            return null;

        var definition = IndustrialComponentLibrary.Find(project, instance.DefinitionId);
        if (definition is null)
            return new { definitionId = instance.DefinitionId, unresolved = true };

        // Each parameter shows the instance's override when one exists, otherwise the definition
        // default. In bindableParameters, 'overridden' means a tag binding is present for that
        // slot, and 'binding' holds the tag id or null.
        return new
        {
            id = definition.Id,
            name = definition.Name,
            origin = IndustrialComponentLibrary.IsBuiltin(definition.Id) ? "builtin" : "project",
            revision = definition.Revision,
            instantiatedAtRevision = instance.DefinitionVersion,
            parameters = definition.Parameters.Select(parameter => new
            {
                name = parameter.Name,
                value = instance.Overrides.TryGetValue(parameter.Name, out var set) ? set : parameter.DefaultValue,
                overridden = instance.Overrides.ContainsKey(parameter.Name),
                acceptsBinding = ComponentParameterSemantics.IsBindable(parameter)
            }).ToArray(),
            bindableParameters = definition.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(parameter => new
            {
                name = parameter.Name,
                displayName = parameter.DisplayName,
                binding = instance.ParameterBindings.TryGetValue(parameter.Name, out var tagId) ? tagId : null,
                overridden = instance.ParameterBindings.ContainsKey(parameter.Name)
            }).ToArray(),
            ports = PortsOf(screen, definition, node.Id),
            commands = ComponentDefinitionWriter.ReadCommandMappings(project, instance)
        };
    }

    /// <summary>
    /// The ports a component offers, each one's coordinates in this instance,
    /// and the connections already attached to it.
    /// </summary>
    private static object[] PortsOf(ScreenDefinition screen, ComponentDefinition definition, string nodeId)
    {
        // The instance is matched by exact, case-sensitive id. An id not on this screen, or one
        // naming a node that is not a component, yields an empty port list.
        var node = screen.Nodes.OfType<ComponentInstanceNode>().FirstOrDefault(candidate =>
            string.Equals(candidate.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
            return [];

        // The ! assumes every anchor names a port the definition declares. Occupants are the
        // connections on the screen already attached to that node and port; 'occupied' is true
        // once there is at least one.
        return ProcessPortResolver.Anchors(node, definition).Select(anchor =>
        {
            var port = ProcessPortResolver.Port(definition, anchor.PortId)!;
            var occupants = ProcessConnectionResolver.Occupants(screen, node.Id, anchor.PortId);
            return new
            {
                id = anchor.PortId,
                name = port.DisplayName,
                kind = port.Kind.ToString(),
                anchor = anchor.Anchor.ToString(),
                capacity = port.MaxConnections,
                x = anchor.X,
                y = anchor.Y,
                occupied = occupants.Count > 0,
                occupiedBy = occupants
            };
        }).ToArray<object>();
    }


    /// <summary>
    /// Describes the project's component library: every builtin first, then
    /// the project's own components, each group ordered by name, followed by
    /// the project's faceplates ordered by name.
    /// </summary>
    /// <remarks>
    /// The builtin catalogue is not merged into
    /// <see cref="MetaProject.Components"/>, so it is listed from its own table.
    /// </remarks>
    private ProjectAgentToolResult GetComponents(AgentSession session)
    {
        // ToDictionary throws if the builtin catalogue ever holds two entries with the same id.
        // The indexer lookups further on assume that ComponentMap covers every project component
        // and every builtin.
        var project = ProjectFor(session);
        var builtins = IndustrialComponentLibrary.Catalog.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var definitions = IndustrialComponentLibrary.ComponentMap(project);

        // Ids are merged and de-duplicated before sorting, so a project component sharing an id
        // with a builtin appears once. Builtins sort first (key 0), then project components (key
        // 1), each group by ordinal name. Catalogue fields win for builtins; project components
        // fall back to their definition, and their recommended and minimum sizes fall back to the
        // view box.
        return ProjectAgentToolResult.Ok(new
        {
            count = project.Components.Count + builtins.Count,
            builtinCount = builtins.Count,
            components = project.Components
                .Select(component => component.Id)
                .Concat(builtins.Keys)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => IndustrialComponentLibrary.IsBuiltin(id) ? 0 : 1)
                .ThenBy(id => definitions[id].Name, StringComparer.Ordinal)
                .Select(id =>
                {
                    var definition = definitions[id];
                    var builtin = builtins.GetValueOrDefault(id);
                    return new
                    {
                        id = definition.Id,
                        name = definition.Name,
                        origin = IndustrialComponentLibrary.IsBuiltin(definition.Id) ? "builtin" : "project",
                        category = builtin?.Category ?? definition.Category,
                        description = builtin?.Description ?? definition.Description,
                        revision = definition.Revision,
                        keywords = builtin?.Keywords ?? definition.Keywords,
                        viewBoxWidth = definition.ViewBoxWidth,
                        viewBoxHeight = definition.ViewBoxHeight,
                        recommendedWidth = builtin?.RecommendedWidth ?? definition.ViewBoxWidth,
                        recommendedHeight = builtin?.RecommendedHeight ?? definition.ViewBoxHeight,
                        minimumWidth = builtin?.MinimumWidth ?? definition.ViewBoxWidth,
                        minimumHeight = builtin?.MinimumHeight ?? definition.ViewBoxHeight,
                        resizeMode = definition.ResizeMode.ToString(),
                        faceplateId = definition.FaceplateId,
                        nodeCount = definition.Nodes.Count,
                        instanceCount = ComponentGraph.InstanceCount(project, definition.Id),
                        nestedComponentIds = ComponentGraph.Direct(project, definition).Select(nested => nested.Id).ToArray(),
                        editable = !IndustrialComponentLibrary.IsBuiltin(definition.Id),
                        bindableParameters = definition.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(parameter => new
                        {
                            name = parameter.Name,
                            displayName = parameter.DisplayName,
                            description = parameter.Description,
                            valueType = parameter.ValueType.ToString(),
                        }).ToArray(),
                        parameters = definition.Parameters.Select(parameter => new
                        {
                            name = parameter.Name,
                            displayName = parameter.DisplayName,
                            description = parameter.Description,
                            targets = parameter.Targets,
                            defaultValue = parameter.DefaultValue,
                            valueType = parameter.ValueType.ToString(),
                            direction = parameter.Direction.ToString(),
                            required = parameter.IsRequired,
                            valid = ComponentParameterSemantics.IsBindable(parameter)
                        }).ToArray(),
                        ports = definition.Ports.Select(port => new
                        {
                            id = port.Id,
                            displayName = port.DisplayName,
                            description = port.Description,
                            kind = port.Kind.ToString(),
                            anchor = port.Anchor.ToString(),
                            capacity = port.MaxConnections,
                            position = new { x = port.X, y = port.Y },
                        }).ToArray(),
                        supportedStates = (builtin?.SupportedStates ?? []).Select(state => state.ToString()).ToArray(),
                        commandCapabilities = builtin?.CommandCapabilities ?? []
                    };
                })
                .ToArray(),
            faceplateCount = project.Faceplates.Count,
            faceplates = project.Faceplates
                .OrderBy(item => item.Name, StringComparer.Ordinal)
                .Select(faceplate => new
                {
                    id = faceplate.Id,
                    name = faceplate.Name,
                    description = faceplate.Description,
                    category = faceplate.Category,
                    revision = faceplate.Revision,
                    openMode = faceplate.OpenMode.ToString(),
                    viewBoxWidth = faceplate.ViewBoxWidth,
                    viewBoxHeight = faceplate.ViewBoxHeight,
                    nodeCount = faceplate.Nodes.Count,
                    associatedComponentIds = FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id)
                        .Select(component => component.Id)
                        .ToArray(),
                    editable = true
                })
                .ToArray(),
            nextSteps = "InstantiateComponent with the id, then bind a slot by name: CreateBinding { screenId, nodeId, property: \"State\", tagId }. Internal child ids are implementation detail and are never needed.",
            caution = "A component type never implies engineering scale, unit, alarm limits or PLC encoding. Do not infer engineering scaling, units, sensor range, alarm limits or physical meaning from observed register values, from a tag name or from a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or authoritative device documentation provides them; otherwise leave them at their defaults (scale 1, offset 0, no unit, no alarm limits). Signed/unsigned interpretation, byte and word order, boolean inversion and bit mapping are engineering decisions too: use only what was given, never a guess."
        });
    }
}
