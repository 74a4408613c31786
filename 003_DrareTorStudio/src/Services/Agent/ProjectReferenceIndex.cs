/*
 * Finds every place in a MetaProject that still points at an entity about to be deleted, and
 * returns each as a ProjectReference of (kind, owner path, property). For routes on the deletion's
 * Type string to a per-type finder, and Exists uses the same Type strings to report whether the
 * target is present. Nodes and Actions walk screens first, then components, then faceplates, and
 * most finders follow that order. Owner paths join an owner id and a node id with "/", and every
 * id comparison is ordinal, so ids differing only in case never match. Nothing is cached, so each
 * call rescans the whole project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

public static class ProjectReferenceIndex
{
    /// <summary>
    /// Action types whose Target holds a tag id; ForTag counts an event-handler action only when
    /// its type is in this set.
    /// </summary>
    private static readonly HmiActionType[] TagActions = [HmiActionType.SetValue, HmiActionType.ToggleBoolean, HmiActionType.CopyValue, HmiActionType.WriteTag, HmiActionType.Pulse];
    /// <summary>
    /// Action types whose Target holds a screen, faceplate or popup id; ForScreenTargets matches
    /// event-handler actions only against these.
    /// </summary>
    private static readonly HmiActionType[] ScreenActions = [HmiActionType.NavigateScreen, HmiActionType.OpenFaceplate, HmiActionType.OpenPopup, HmiActionType.TogglePopup, HmiActionType.ClosePopup];

    /// <summary>
    /// Forwarded unchanged from AgentEntityTypes.Supported; the Type strings that For and Exists
    /// handle are written out in this class, not read from this list.
    /// </summary>
    public static IReadOnlyList<string> SupportedTypes => AgentEntityTypes.Supported;

    /// <summary>
    /// Lazily pairs each node in screen.Nodes and component.Nodes with its owner's id. Faceplates
    /// are walked as component definitions through Concat, so their nodes carry the faceplate id as
    /// owner.
    /// </summary>
    public static IEnumerable<(string Owner, SceneNode Node)> Nodes(MetaProject project)
    {
        foreach (ScreenDefinition screen in project.Screens)
        {
            foreach (SceneNode node in screen.Nodes)
            {
                yield return (screen.Id, node);
            }
        }

        foreach (ComponentDefinition component in project.Components.Concat(project.Faceplates))
        {
            foreach (SceneNode node in component.Nodes)
            {
                yield return (component.Id, node);
            }
        }
    }

    /// <summary>
    /// Lazily yields every action reachable through event handlers. Screen-level handlers are owned
    /// by the bare screen id, while node handlers are owned by "ownerId/nodeId". Components and
    /// faceplates add only node handlers, with no definition-level ones.
    /// </summary>
    public static IEnumerable<(string Owner, HmiActionDefinition Action)> Actions(MetaProject project)
    {
        foreach (ScreenDefinition screen in project.Screens)
        {
            foreach (var entry in Flatten(screen.EventHandlers, screen.Id))
            {
                yield return entry;
            }

            foreach (SceneNode node in screen.Nodes)
            {
                foreach (var entry in Flatten(node.EventHandlers, screen.Id + "/" + node.Id))
                {
                    yield return entry;
                }
            }
        }

        foreach (ComponentDefinition component in project.Components.Concat(project.Faceplates))
        {
            foreach (SceneNode node in component.Nodes)
            {
                foreach (var entry in Flatten(node.EventHandlers, component.Id + "/" + node.Id))
                {
                    yield return entry;
                }
            }
        }
    }

    /// <summary>
    /// Expands handler, then group, then action, and gives each action the same owner. A caller
    /// therefore cannot tell which handler or group an action came from.
    /// </summary>
    private static IEnumerable<(string Owner, HmiActionDefinition Action)> Flatten(IEnumerable<HmiEventHandlerDefinition> handlers, string owner)
    {
        foreach (HmiEventHandlerDefinition handler in handlers)
        {
            foreach (HmiActionGroupDefinition group in handler.Groups)
            {
                foreach (HmiActionDefinition action in group.Actions)
                {
                    yield return (owner, action);
                }
            }
        }
    }

    /// <summary>
    /// Checks each node four ways, then checks event-handler actions. One node can add several
    /// entries, for example a property bound to the tag plus a button that writes it. For a button
    /// "b1" on screen "S1" with ActionType WriteTag and ActionTarget "T1", ForTag(project, "T1")
    /// adds ("action", "S1/b1", "WriteTag").
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForTag(MetaProject project, string tagId)
    {
        var references = new List<ProjectReference>();
        foreach (var (owner, node) in Nodes(project))
        {
            // Common([node]) yields descriptors for this single node, and only those the catalog
            // marks as tag references are read. Convert.ToString turns any value into text before
            // the ordinal compare.
            foreach (NodePropertyDescriptor descriptor in NodePropertyCatalog.Common([node]).Where(item => NodePropertyCatalog.IsTagReference(item.PropertyName)))
            {
                if (string.Equals(Convert.ToString(descriptor.Read(node)), tagId, StringComparison.Ordinal))
                {
                    references.Add(new ProjectReference("binding", owner + "/" + node.Id, descriptor.Key));
                }
            }

            // Explicit property bindings. The entry names the node property the tag feeds, not the
            // descriptor key used above.
            foreach (PropertyBindingDefinition binding in node.PropertyBindings.Where(item => string.Equals(item.SourceTagId, tagId, StringComparison.Ordinal)))
            {
                references.Add(new ProjectReference("propertyBinding", owner + "/" + node.Id, binding.TargetProperty));
            }

            // Buttons and event indicators hold a click action of their own, outside
            // EventHandlers, so they are checked directly. Only the WriteTag kind names a tag
            // here.
            if (node is ButtonNode button && button.ActionType == ButtonActionType.WriteTag && string.Equals(button.ActionTarget, tagId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("action", owner + "/" + node.Id, button.ActionType.ToString()));
            }

            if (node is EventIndicatorNode indicator && indicator.ClickAction == ButtonActionType.WriteTag && string.Equals(indicator.ActionTarget, tagId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("action", owner + "/" + node.Id, indicator.ClickAction.ToString()));
            }
        }

        // These owners are the handler owners from Actions, so a screen-level handler reports just
        // the screen id.
        foreach (var (owner, action) in Actions(project).Where(item => TagActions.Contains(item.Action.ActionType) && string.Equals(item.Action.Target, tagId, StringComparison.Ordinal)))
        {
            references.Add(new ProjectReference("action", owner, action.ActionType.ToString()));
        }

        return references;
    }

    /// <summary>
    /// Project-level settings are checked first, then the target lookups that ForFaceplate also
    /// uses. A screen that is both the default and the common screen yields two project entries.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForScreen(MetaProject project, string screenId)
    {
        var references = new List<ProjectReference>();
        if (string.Equals(project.DefaultScreenId, screenId, StringComparison.Ordinal))
        {
            references.Add(new ProjectReference("project", project.Id, "defaultScreenId"));
        }

        if (string.Equals(project.CommonScreenId, screenId, StringComparison.Ordinal))
        {
            references.Add(new ProjectReference("project", project.Id, "commonScreenId"));
        }

        references.AddRange(ForScreenTargets(project, screenId));
        return references;
    }

    /// <summary>
    /// targetId may be a screen or a faceplate id. It is matched against screen-scoped HMI
    /// variables, navigation items, button and indicator click actions, and event-handler actions
    /// whose types are in ScreenActions.
    /// </summary>
    private static IReadOnlyList<ProjectReference> ForScreenTargets(MetaProject project, string targetId)
    {
        var references = new List<ProjectReference>();
        foreach (HmiVariableDefinition variable in project.HmiVariables.Where(item => string.Equals(item.ScreenId, targetId, StringComparison.Ordinal)))
        {
            references.Add(new ProjectReference("hmiVariable", variable.Id, "screenId"));
        }

        foreach (NavigationMenuDefinition menu in project.NavigationMenus)
        {
            foreach (NavigationItemDefinition item in menu.Items.Where(entry => string.Equals(entry.Target, targetId, StringComparison.Ordinal)))
            {
                references.Add(new ProjectReference("navigationItem", menu.Id + "/" + item.Id, "target"));
            }
        }

        foreach (var (owner, node) in Nodes(project))
        {
            // NavigateScreen and OpenFaceplate are both accepted whatever the id names, because
            // only the id decides the match.
            if (node is ButtonNode { ActionType: ButtonActionType.NavigateScreen or ButtonActionType.OpenFaceplate } button
                && string.Equals(button.ActionTarget, targetId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("action", owner + "/" + node.Id, button.ActionType.ToString()));
            }

            if (node is EventIndicatorNode { ClickAction: ButtonActionType.NavigateScreen or ButtonActionType.OpenFaceplate } indicator
                && string.Equals(indicator.ActionTarget, targetId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("action", owner + "/" + node.Id, indicator.ClickAction.ToString()));
            }
        }

        foreach (var (owner, action) in Actions(project).Where(item => ScreenActions.Contains(item.Action.ActionType) && string.Equals(item.Action.Target, targetId, StringComparison.Ordinal)))
        {
            references.Add(new ProjectReference("action", owner, action.ActionType.ToString()));
        }

        return references;
    }

    /// <summary>
    /// Only tags that name the device through DeviceId are reported.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForDevice(MetaProject project, string deviceId) =>
        project.Tags
            .Where(tag => string.Equals(tag.DeviceId, deviceId, StringComparison.Ordinal))
            .Select(tag => new ProjectReference("tag", tag.Id, "deviceId"))
            .ToArray();

    /// <summary>
    /// Gathers devices whose ConnectionId matches, then the device the connection itself names,
    /// then tags bound directly to the connection.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForConnection(MetaProject project, string connectionId)
    {
        var references = project.Devices
            .Where(device => string.Equals(device.ConnectionId, connectionId, StringComparison.Ordinal))
            .Select(device => new ProjectReference("device", device.Id, "connectionId"))
            .ToList();

        ConnectionDefinition? connection = project.FindConnection(connectionId);
        if (connection is not null && !string.IsNullOrWhiteSpace(connection.DeviceId))
        {
            DeviceDefinition? owned = project.FindDevice(connection.DeviceId);
            // The All check stops a device linked both ways from being listed twice. If device D1
            // has ConnectionId C1 and C1.DeviceId is D1, only the first ("device", "D1",
            // "connectionId") entry remains.
            if (owned is not null && references.All(item => !string.Equals(item.Owner, owned.Id, StringComparison.Ordinal)))
            {
                references.Add(new ProjectReference("device", owned.Id, "connection.deviceId"));
            }
        }

        references.AddRange(project.Tags
            .Where(tag => string.Equals(tag.ConnectionId, connectionId, StringComparison.Ordinal))
            .Select(tag => new ProjectReference("tag", tag.Id, "connectionId")));
        return references;
    }

    /// <summary>
    /// Only component instances whose DefinitionId equals the component id count as references.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForComponent(MetaProject project, string componentId) =>
        Nodes(project)
            .Where(item => item.Node is ComponentInstanceNode instance && string.Equals(instance.DefinitionId, componentId, StringComparison.Ordinal))
            .Select(item => new ProjectReference("componentInstance", item.Owner + "/" + item.Node.Id, "definitionId"))
            .ToArray();

    /// <summary>
    /// Adds components that name this faceplate, instances whose DefinitionId is the faceplate id,
    /// and click or handler actions that target it.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForFaceplate(MetaProject project, string faceplateId)
    {
        var references = project.Components
            .Where(component => string.Equals(component.FaceplateId, faceplateId, StringComparison.Ordinal))
            .Select(component => new ProjectReference("component", component.Id, "faceplateId"))
            .ToList();

        references.AddRange(Nodes(project)
            .Where(item => item.Node is ComponentInstanceNode instance && string.Equals(instance.DefinitionId, faceplateId, StringComparison.Ordinal))
            .Select(item => new ProjectReference("componentInstance", item.Owner + "/" + item.Node.Id, "definitionId")));

        // Only "action" entries are kept, which drops HMI-variable and navigation-item matches
        // that happen to share the faceplate id.
        references.AddRange(ForScreenTargets(project, faceplateId).Where(item => item.ReferenceType == "action"));
        return references;
    }

    /// <summary>
    /// Returns an empty list when the screen or node is missing. Otherwise it reports the process
    /// connections attached to the node and the other members of its group.
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForNode(MetaProject project, string screenId, string nodeId)
    {
        ScreenDefinition? screen = project.FindScreen(screenId);
        if (screen is null)
        {
            return Array.Empty<ProjectReference>();
        }

        SceneNode? node = screen.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            return Array.Empty<ProjectReference>();
        }

        var references = new List<ProjectReference>();
        // Sorting by Id with an ordinal comparer keeps the output order stable whatever order the
        // screen stores its connections in.
        foreach (ProcessConnectionDefinition connection in screen.Connections.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // The else-if means a connection whose From and To both name this node is reported
            // once, as "from".
            if (string.Equals(connection.From.NodeId, nodeId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("processConnection", connection.Id, "from " + connection.From.PortId));
            }
            else if (string.Equals(connection.To.NodeId, nodeId, StringComparison.Ordinal))
            {
                references.Add(new ProjectReference("processConnection", connection.Id, "to " + connection.To.PortId));
            }
        }

        // A node with no group id has only its connection references.
        if (string.IsNullOrWhiteSpace(node.GroupId))
        {
            return references;
        }

        // ReferenceEquals leaves out the node itself. The other nodes that share its GroupId are
        // all listed.
        references.AddRange(screen.Nodes
            .Where(member => !ReferenceEquals(member, node) && string.Equals(member.GroupId, node.GroupId, StringComparison.Ordinal))
            .Select(member => new ProjectReference("groupMember", screenId + "/" + member.Id, "groupId=" + node.GroupId)));
        return references;
    }

    public static IReadOnlyList<ProjectReference> ForProcessConnection(MetaProject project, string connectionId) =>
        Array.Empty<ProjectReference>();

    /// <summary>
    /// Looks the node up in the top-level nodes of the component that deletion.ComponentId names,
    /// and returns an empty list if either is missing. Parameter targets are paths whose part
    /// before the last '.' names a node, so "valve1.Fill" points at "valve1".
    /// </summary>
    public static IReadOnlyList<ProjectReference> ForComponentNode(MetaProject project, AgentDeletion deletion)
    {
        ComponentDefinition? definition = project.Components.FirstOrDefault(item => string.Equals(item.Id, deletion.ComponentId ?? string.Empty, StringComparison.Ordinal));
        SceneNode? node = definition?.Nodes.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
        if (definition is null || node is null)
        {
            return Array.Empty<ProjectReference>();
        }

        // For a target with no '.', LastIndexOf returns -1, and Math.Max raises it to 0 so
        // Substring gets no negative length.
        var references = definition.Parameters
            .Where(parameter => parameter.Targets.Any(target => string.Equals(target.Substring(0, Math.Max(0, target.LastIndexOf('.'))), node.Id, StringComparison.Ordinal)))
            .Select(parameter => new ProjectReference("componentParameter", definition.Id + "/" + parameter.Name, "target=" + string.Join(", ", parameter.Targets)))
            .ToList();

        // A node that is itself a nested instance is reported along with the definition it
        // instantiates.
        if (node is ComponentInstanceNode instance)
        {
            references.Add(new ProjectReference("nestedInstance", definition.Id + "/" + instance.Id, "definitionId=" + instance.DefinitionId));
        }

        return references;
    }

    public static IReadOnlyList<ProjectReference> ForFaceplateNode(MetaProject project, AgentDeletion deletion) =>
        Array.Empty<ProjectReference>();

    /// <summary>
    /// Routes on deletion.Type. "node" needs the deletion's ScreenId, while "componentNode" and
    /// "faceplateNode" receive the whole deletion so their lookups can read its owner ids. Any
    /// other type yields no references.
    /// </summary>
    public static IReadOnlyList<ProjectReference> For(MetaProject project, AgentDeletion deletion) => deletion.Type switch
    {
        "tag" => ForTag(project, deletion.Id),
        "screen" => ForScreen(project, deletion.Id),
        "device" => ForDevice(project, deletion.Id),
        "connection" => ForConnection(project, deletion.Id),
        "component" => ForComponent(project, deletion.Id),
        "faceplate" => ForFaceplate(project, deletion.Id),
        "node" => ForNode(project, deletion.ScreenId ?? string.Empty, deletion.Id),
        "processConnection" => ForProcessConnection(project, deletion.Id),
        "componentNode" => ForComponentNode(project, deletion),
        "faceplateNode" => ForFaceplateNode(project, deletion),
        _ => Array.Empty<ProjectReference>()
    };

    /// <summary>
    /// Uses the same Type strings as For, and an unknown type returns false. Components and
    /// faceplates are matched by scanning their lists, while the other types use the project's Find
    /// methods.
    /// </summary>
    public static bool Exists(MetaProject project, AgentDeletion deletion)
    {
        switch (deletion.Type)
        {
            case "tag":
                return project.FindTag(deletion.Id) is not null;
            case "screen":
                return project.FindScreen(deletion.Id) is not null;
            case "device":
                return project.FindDevice(deletion.Id) is not null;
            case "connection":
                return project.FindConnection(deletion.Id) is not null;
            case "component":
                return project.Components.Any(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
            case "faceplate":
                return project.Faceplates.Any(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
            case "node":
                ScreenDefinition? screen = project.FindScreen(deletion.ScreenId ?? string.Empty);
                return screen is not null && screen.Nodes.Any(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
            case "processConnection":
                return Connection(project, deletion) is not null;
            case "componentNode":
                return ComponentNode(project, deletion) is not null;
            case "faceplateNode":
                return FaceplateNode(project, deletion) is not null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Searches only the top-level nodes of the component that deletion.ComponentId names, and
    /// returns null if either the component or the node is missing.
    /// </summary>
    public static SceneNode? ComponentNode(MetaProject project, AgentDeletion deletion)
    {
        ComponentDefinition? component = project.Components.FirstOrDefault(item => string.Equals(item.Id, deletion.ComponentId ?? string.Empty, StringComparison.Ordinal));
        if (component is null)
        {
            return null;
        }

        return component.Nodes.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Like ComponentNode, but it resolves the owner through FindFaceplate using
    /// deletion.FaceplateId.
    /// </summary>
    public static SceneNode? FaceplateNode(MetaProject project, AgentDeletion deletion)
    {
        FaceplateDefinition? faceplate = project.FindFaceplate(deletion.FaceplateId ?? string.Empty);
        if (faceplate is null)
        {
            return null;
        }

        return faceplate.Nodes.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Process connection ids are looked up only inside the screen that deletion.ScreenId names, so
    /// the same id on another screen is not found.
    /// </summary>
    public static ProcessConnectionDefinition? Connection(MetaProject project, AgentDeletion deletion)
    {
        ScreenDefinition? screen = project.FindScreen(deletion.ScreenId ?? string.Empty);
        if (screen is null)
        {
            return null;
        }

        return screen.Connections.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
    }
}
