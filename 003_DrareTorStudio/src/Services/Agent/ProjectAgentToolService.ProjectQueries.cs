/*
 * Answers the agent's read-only project queries by turning the project model into anonymous
 * objects wrapped in ProjectAgentToolResult.Ok. Apart from the live branch of GetProjectTree,
 * every query gets its project from ProjectFor(session). The project tree shows a draft summary
 * while the session has an active change set, and the studio's live tree otherwise. The list
 * queries clamp caller-supplied limits, so one request cannot return an unbounded payload.
 */
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.MetaML;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;
using DrareTor.Security;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// A non-empty ActiveChangeSetId selects the flat draft summary, with per-screen node counts
    /// and only a tag count. Otherwise the result is the nested studio tree, and each branch is
    /// tagged by its source field so callers can tell them apart.
    /// </summary>
    private ProjectAgentToolResult GetProjectTree(AgentSession session)
    {
        var changeSetId = session.ActiveChangeSetId;
        // IsNullOrEmpty treats an empty id the same as no change set, so that case falls through
        // to the live tree.
        if (!string.IsNullOrEmpty(changeSetId))
        {
            var draft = ProjectFor(session);
            return ProjectAgentToolResult.Ok(new
            {
                source = "draft",
                screens = draft.Screens.Select(screen => new { id = screen.Id, name = screen.Name, nodeCount = screen.Nodes.Count }),
                tagsCount = draft.Tags.Count,
                devices = draft.Devices.Select(device => new { id = device.Id, name = device.Name }),
                connections = draft.Connections.Select(connection => new { id = connection.Id, name = connection.Name }),
                components = draft.Components.Select(component => new { id = component.Id, name = component.Name })
            });
        }

        // The live branch reads the studio's ProjectTree view models, not the project model, so it
        // uses no session data beyond the check above.
        var studio = RequireStudio();
        return ProjectAgentToolResult.Ok(new
        {
            source = "live",
            items = studio.ProjectTree.Select(TreeItem).ToArray()
        });
    }

    /// <summary>
    /// Recurses through Children, so the output mirrors the view-model hierarchy to any depth. Role
    /// is exported as its enum name and ReferenceId as id.
    /// </summary>
    private static object TreeItem(ProjectTreeItemViewModel item) => new
    {
        role = item.Role.ToString(),
        id = item.ReferenceId,
        name = item.Name,
        nodes = item.Children.Select(TreeItem).ToArray()
    };

    /// <summary>
    /// Each requested category is filtered and capped at limit on its own, then the combined list
    /// is capped again. With limit 50, no type and 50 matches in each of the seven categories,
    /// total is 350 but items holds only the first 50. Because categories are appended in order,
    /// those would all be tags.
    /// </summary>
    private ProjectAgentToolResult SearchProject(AgentSession session, SearchRequest request)
    {
        var project = ProjectFor(session);
        // A null or blank query becomes empty, and Match then accepts every value, so the search
        // lists everything up to the limits.
        var query = request.Query?.Trim() ?? string.Empty;
        var type = request.Type?.Trim();
        // Missing limit defaults to 50. Values are clamped to 1..500, so 0 becomes 1 and 1000
        // becomes 500.
        var limit = Math.Clamp(request.Limit ?? 50, 1, 500);
        var results = new List<object>();

        // A case-insensitive ordinal substring test. With a non-empty query, a null value yields a
        // null int?, and null >= 0 is false, so null fields never match.
        bool Match(string value) =>
            string.IsNullOrWhiteSpace(query) ||
            (value?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

        // A type that names no category, for example "alarm", disables every block below and
        // returns total 0.
        bool TypeWanted(string candidate) =>
            string.IsNullOrWhiteSpace(type) ||
            string.Equals(type, candidate, StringComparison.OrdinalIgnoreCase);

        if (TypeWanted("tag"))
        {
            // Tags match on name, id, address or unit. When Address is null, info falls back to
            // the data type's enum name.
            results.AddRange(project.Tags
                .Where(tag => Match(tag.Name) || Match(tag.Id) || Match(tag.Address) || Match(tag.Unit))
                .Take(limit)
                .Select(tag => (object)new { type = "tag", id = tag.Id, name = tag.Name, info = tag.Address ?? tag.DataType.ToString() }));
        }

        if (TypeWanted("screen"))
        {
            // A screen also matches when any of its nodes has a matching Kind, even if its name
            // and id do not.
            results.AddRange(project.Screens
                .Where(screen => Match(screen.Name) || Match(screen.Id) || screen.Nodes.Any(node => Match(node.Kind)))
                .Take(limit)
                .Select(screen => (object)new { type = "screen", id = screen.Id, name = screen.Name, info = $"{screen.Nodes.Count} node(s)" }));
        }

        if (TypeWanted("component"))
        {
            // Info lists only the parameters that ComponentParameterSemantics.IsBindable accepts.
            // A component with none yields the text "bind: ".
            foreach (var component in project.Components.Where(component => Match(component.Name) || Match(component.Id)).Take(limit))
            {
                results.Add(new
                {
                    type = "component",
                    id = component.Id,
                    name = component.Name,
                    info = "bind: " + string.Join(", ", component.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(parameter => parameter.Name))
                });
            }
        }

        if (TypeWanted("componentInstance"))
        {
            // Deconstruction order fixes the tuple slots: Item3 is the instance, Item4 the
            // component and Item5 the label. Matching covers the component's name and id, the
            // instance id and the label.
            foreach (var (screenId, containerId, instance, component, label) in Instances(project)
                         .Where(item => Match(item.Item4.Name) || Match(item.Item4.Id) || Match(item.Item3.Id) || Match(item.Item5))
                         .Take(limit))
            {
                // A blank label falls back to the component name for display. Screen and container
                // ids are also returned as separate fields so callers need not parse info.
                results.Add(new
                {
                    type = "componentInstance",
                    id = instance.Id,
                    name = string.IsNullOrWhiteSpace(label) ? component.Name : label,
                    info = $"'{component.Id}' on {screenId} '{containerId}'",
                    componentId = component.Id,
                    screenId,
                    containerId
                });
            }
        }

        if (TypeWanted("device"))
        {
            // Devices match on name, id or host, and host is reused as the info text.
            results.AddRange(project.Devices
                .Where(device => Match(device.Name) || Match(device.Id) || Match(device.Host))
                .Take(limit)
                .Select(device => (object)new { type = "device", id = device.Id, name = device.Name, info = device.Host }));
        }

        if (TypeWanted("connection"))
        {
            // Info joins the protocol enum name, host and port, so a connection with port 502
            // reads as protocol, a space, then host:502.
            results.AddRange(project.Connections
                .Where(connection => Match(connection.Name) || Match(connection.Id) || Match(connection.Host))
                .Take(limit)
                .Select(connection => (object)new { type = "connection", id = connection.Id, name = connection.Name, info = $"{connection.Protocol} {connection.Host}:{connection.Port}" }));
        }

        if (TypeWanted("node"))
        {
            // Nodes are flattened across all screens before the limit, so earlier screens fill the
            // cap first. Name is set to the node id, and the owning screen is reported in info.
            results.AddRange(project.Screens
                .SelectMany(screen => screen.Nodes.Select(node => (screen, node)))
                .Where(pair => Match(pair.node.Id) || Match(pair.node.Kind))
                .Take(limit)
                .Select(pair => (object)new { type = "node", id = pair.node.Id, name = pair.node.Id, info = pair.node.Kind + " on '" + pair.screen.Id + "'" }));
        }

        // Total is the count collected across categories, before the final cap.
        return ProjectAgentToolResult.Ok(new
        {
            total = results.Count,
            items = results.Take(limit)
        });
    }

    /// <summary>
    /// Returns every connection unfiltered and unpaged, with the protocol as its enum name.
    /// </summary>
    private ProjectAgentToolResult GetConnections(AgentSession session) => ProjectAgentToolResult.Ok(new
    {
        items = ProjectFor(session).Connections.Select(connection => new
        {
            id = connection.Id,
            name = connection.Name,
            protocol = connection.Protocol.ToString(),
            host = connection.Host,
            port = connection.Port,
            unitId = connection.UnitId,
            deviceId = connection.DeviceId,
            defaultPollIntervalMs = connection.DefaultPollIntervalMs
        })
    });

    /// <summary>
    /// TagCount rescans all tags for each device with an ordinal, case-sensitive DeviceId
    /// comparison, so the work grows with devices times tags.
    /// </summary>
    private ProjectAgentToolResult GetDevices(AgentSession session)
    {
        var project = ProjectFor(session);
        return ProjectAgentToolResult.Ok(new
        {
            items = project.Devices.Select(device => new
            {
                id = device.Id,
                name = device.Name,
                connectionId = device.ConnectionId,
                host = device.Host,
                unitId = device.UnitId,
                tagCount = project.Tags.Count(tag => string.Equals(tag.DeviceId, device.Id, StringComparison.Ordinal))
            })
        });
    }

    /// <summary>
    /// Filters are combined with AND, and an empty filter value disables that filter. The match is
    /// materialised so total is counted before paging. Limit defaults to 200 within 1..2000, and a
    /// negative offset becomes 0. With 450 matches, offset 400 and limit 200, the result has 50
    /// items and total 450.
    /// </summary>
    private ProjectAgentToolResult GetTags(AgentSession session, TagQuery query)
    {
        var project = ProjectFor(session);
        var limit = Math.Clamp(query.Limit ?? 200, 1, 2000);
        var offset = Math.Max(query.Offset ?? 0, 0);
        var filtered = project.Tags
            .Where(tag => String.IsNullOrEmpty(query.DeviceId) || String.Equals(tag.DeviceId, query.DeviceId, StringComparison.Ordinal))
            .Where(tag => String.IsNullOrEmpty(query.ConnectionId) || String.Equals(tag.ConnectionId, query.ConnectionId, StringComparison.Ordinal))
            .Where(tag => !query.WritableOnly.GetValueOrDefault() || tag.Writable)
            .Where(tag => String.IsNullOrEmpty(query.NameContains) || tag.Name.Contains(query.NameContains, StringComparison.OrdinalIgnoreCase) || tag.Id.Contains(query.NameContains, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return ProjectAgentToolResult.Ok(new
        {
            total = filtered.Length,
            offset,
            limit,
            items = filtered.Skip(offset).Take(limit).Select(tag => new
            {
                id = tag.Id,
                name = tag.Name,
                dataType = tag.DataType.ToString(),
                unit = tag.Unit,
                address = tag.Address,
                deviceId = tag.DeviceId,
                connectionId = tag.ConnectionId,
                writable = tag.Writable,
                scale = tag.Scale,
                offset = tag.Offset,
                lowAlarm = tag.LowAlarm,
                highAlarm = tag.HighAlarm
            })
        });
    }

    /// <summary>
    /// A null ScreenId is passed to FindScreen as an empty string. When no screen is found, the
    /// result fails with code "not_found" and echoes the requested id.
    /// </summary>
    private ProjectAgentToolResult GetScreen(AgentSession session, ScreenRequest request)
    {
        var project = ProjectFor(session);
        var screen = project.FindScreen(request.ScreenId ?? string.Empty);
        if (screen is null)
        {
            return ProjectAgentToolResult.Fail("not_found", $"Screen '{request.ScreenId}' does not exist.", null);
        }

        // Connections are sorted by ordinal id for stable output. TagId is read by reflection from
        // a property named Binding and is null for node types without one. TagBindings keeps only
        // tag-reference properties with non-blank values, while properties lists every common
        // descriptor with its binding marker. Actions flatten all handler groups, and actionType
        // and actionTarget are filled only for ButtonNode.
        return ProjectAgentToolResult.Ok(new
        {
            id = screen.Id,
            name = screen.Name,
            width = screen.DesignWidth,
            height = screen.DesignHeight,
            kind = screen.Kind.ToString(),
            connections = screen.Connections.OrderBy(connection => connection.Id, StringComparer.Ordinal)
                .Select(connection => ConnectionReadBack(project, screen, connection))
                .ToArray(),
            nodes = screen.Nodes.Select(node => new
            {
                id = node.Id,
                kind = node.Kind,
                x = node.X,
                y = node.Y,
                width = node.Width,
                height = node.Height,
                tagId = node.GetType().GetProperty("Binding")?.GetValue(node)?.ToString(),
                text = (node as TextNode)?.Text,
                component = ComponentReadBack(project, screen, node),
                tagBindings = NodePropertyCatalog.Common([node])
                    .Where(descriptor => NodePropertyCatalog.IsTagReference(descriptor.PropertyName))
                    .Select(descriptor => new { propertyKey = descriptor.Key, tagId = descriptor.Read(node) })
                    .Where(item => !string.IsNullOrWhiteSpace(item.tagId))
                    .ToArray(),
                propertyBindings = node.PropertyBindings.Select(binding => new
                {
                    targetProperty = binding.TargetProperty,
                    propertyKey = PropertyKeyForBindingTarget(node, binding.TargetProperty),
                    sourceTagId = binding.SourceTagId,
                    mode = binding.Mode.ToString(),
                    trueValue = binding.TrueValue,
                    falseValue = binding.FalseValue,
                    fallbackValue = binding.FallbackValue
                }).ToArray(),
                actions = node.EventHandlers.Select(handler => new
                {
                    trigger = handler.EventType.ToString(),
                    actions = handler.Groups.SelectMany(group => group.Actions)
                        .Select(action => new { id = action.Id, type = action.ActionType.ToString(), target = action.Target }).ToArray()
                }).ToArray(),
                actionType = (node as ButtonNode)?.ActionType.ToString(),
                actionTarget = (node as ButtonNode)?.ActionTarget,
                properties = NodePropertyCatalog.Common([node])
                    .Select(descriptor => new
                    {
                        key = descriptor.Key,
                        propertyName = descriptor.PropertyName,
                        value = descriptor.Read(node),
                        tagReference = NodePropertyCatalog.IsTagReference(descriptor.PropertyName),
                        boundBy = NodePropertyCatalog.DynamicBindingTarget(descriptor.PropertyName, [node])
                    })
                    .ToArray()
            }).ToArray()
        });
    }
}
