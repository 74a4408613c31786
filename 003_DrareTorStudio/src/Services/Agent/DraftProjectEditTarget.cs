/*
 * Applies an agent's edits straight to the in-memory project held by a ProjectWorkspace, covering
 * tags, devices, connections, screens and their nodes, component and faceplate definitions,
 * component instances, process connections and deletions. Each public Try method first looks up
 * what it needs. When a lookup fails or an id clashes, it returns false with a readable message in
 * error; otherwise it changes the project's collections in place. Batch edits resolve every item
 * before writing, and most node edits on component and faceplate definitions are first run on a
 * throwaway copy from ComponentDefinitionWriter.Copy, so a refused request leaves the live draft
 * as it was. Screens, components and faceplates are stored as copies, while tags, devices and
 * connections are stored as the caller's own objects. SaveAsync passes the workspace and the
 * shared serializer to ProjectDirectoryService to write the result out.
 */
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.ProjectSystem;
using DrareTor.Studio.ViewModels;

using System;
using System.Linq;

namespace DrareTor.Studio.Services.Agent;

/// <summary>Agent edits are applied to a live project draft and then the canonical MetaML folder is serialized.</summary>
public sealed class DraftProjectEditTarget : IProjectEditTarget
{
    /// <summary>
    /// Every member reads workspace.Project at call time rather than caching the project, so all
    /// edits land in whatever project the workspace exposes at that moment.
    /// </summary>
    private readonly ProjectWorkspace workspace;
    /// <summary>
    /// Used twice: the screen Clone round trip, and each SaveAsync call, which builds its
    /// ProjectDirectoryService on this same serializer.
    /// </summary>
    private readonly ScreenMetaMlSerializer serializer;

    /// <summary>
    /// Neither argument is checked for null here; a null only surfaces on the first member that
    /// uses it.
    /// </summary>
    public DraftProjectEditTarget(ProjectWorkspace workspace, ScreenMetaMlSerializer serializer)
    {
        this.workspace = workspace;
        this.serializer = serializer;
    }

    public string ProjectId => workspace.Project.Id;
    /// <summary>
    /// Gives an empty string rather than null when the workspace has no project file path, so
    /// callers can format it without a null check.
    /// </summary>
    public string ProjectPath => workspace.ProjectFilePath ?? string.Empty;

    public MetaProject Project => workspace.Project;
    /// <summary>
    /// ToArray returns a snapshot, so screens added or removed later do not show up in an array
    /// already handed out, although the ScreenDefinition objects inside it are the live ones.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ScreenDefinition> Screens => workspace.Project.Screens.ToArray();

    /// <summary>The editing session.</summary>
    public ProjectWorkspace Workspace => workspace;

    /// <summary>
    /// Refuses the pair if either id is already taken, and then adds both at once, so the project
    /// never holds just one half of a rejected pair.
    /// </summary>
    public bool TryAddConnectionDevice(ConnectionDefinition connection, DeviceDefinition device, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindConnection(connection.Id) is not null || workspace.Project.FindDevice(device.Id) is not null)
        {
            error = $"Connection '{connection.Id}' or device '{device.Id}' already exists.";
            return false;
        }

        // These writes change the caller's objects before they are stored. The connection takes
        // the device's id and unit id, and the device takes the connection's host, so both agree
        // on where the device lives.
        connection.DeviceId = device.Id;
        connection.UnitId = device.UnitId;
        device.Host = connection.Host;
        workspace.Project.Connections.Add(connection);
        workspace.Project.Devices.Add(device);
        return true;
    }

    /// <summary>
    /// A device may come without a connection. A blank or whitespace ConnectionId skips the lookup,
    /// but any other value must name an existing connection.
    /// </summary>
    public bool TryAddDevice(DeviceDefinition device, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindDevice(device.Id) is not null)
        {
            error = $"Device '{device.Id}' already exists.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(device.ConnectionId) && workspace.Project.FindConnection(device.ConnectionId) is null)
        {
            error = $"Connection '{device.ConnectionId}' does not exist.";
            return false;
        }

        workspace.Project.Devices.Add(device);
        return true;
    }

    /// <summary>
    /// The whole batch is refused if any tag collides with an existing project tag or with another
    /// tag in the same batch, and the message names the first offender in batch order. For example,
    /// with an empty project the batch [A, B, A] fails on the first A, because A occurs twice in
    /// it, and nothing is added. An empty list adds nothing and returns true.
    /// </summary>
    public bool TryAddTags(System.Collections.Generic.IReadOnlyList<TagDefinition> tags, out string error)
    {
        error = string.Empty;
        if (tags.FirstOrDefault(tag => workspace.Project.Tags.Any(existing => string.Equals(existing.Id, tag.Id, StringComparison.Ordinal))
            || tags.Count(other => string.Equals(other.Id, tag.Id, StringComparison.Ordinal)) > 1) is { } duplicate)
        {
            error = $"Tag '{duplicate.Id}' already exists.";
            return false;
        }

        // This point is reached only after the check above has passed for the entire list, so the
        // tags go in together or not at all.
        foreach (TagDefinition tag in tags)
        {
            workspace.Project.Tags.Add(tag);
        }

        return true;
    }

    public bool TryUpdateTag(string originalId, TagDefinition updated, out string error)
    {
        error = string.Empty;
        if (workspace.Project.Tags.FirstOrDefault(tag => string.Equals(tag.Id, originalId, StringComparison.Ordinal)) is not { } existing)
        {
            error = $"Tag '{originalId}' does not exist.";
            return false;
        }

        // List-position replacement: the updated definition takes the old one's place
        // rather than the old one being mutated in place.
        if (workspace.Project.Tags.Any(tag => !ReferenceEquals(tag, existing) && string.Equals(tag.Id, updated.Id, StringComparison.Ordinal)))
        {
            error = $"Tag '{updated.Id}' already exists.";
            return false;
        }

        int index = workspace.Project.Tags.IndexOf(existing);
        workspace.Project.Tags[index] = updated;
        return true;
    }

    /// <summary>
    /// Only the lookup by ordinal id happens here. On success, both the result and the error text
    /// come from TagPatchWriter.Apply, which receives the stored tag object itself and not a
    /// replacement.
    /// </summary>
    public bool TryPatchTag(AgentTagPatch patch, out string error)
    {
        var existing = workspace.Project.Tags.FirstOrDefault(tag =>
            string.Equals(tag.Id, patch.TagId, StringComparison.Ordinal));

        if (existing is null)
        {
            error = $"Tag '{patch.TagId}' does not exist.";
            return false;
        }

        return TagPatchWriter.Apply(existing, patch, out error);
    }

    /// <summary>
    /// Screen ids are compared through FindScreen, and the stored screen is a serializer copy, so
    /// later edits the caller makes to its own ScreenDefinition do not reach the draft.
    /// </summary>
    public bool TryAddScreen(ScreenDefinition screen, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screen.Id) is not null)
        {
            error = $"Screen '{screen.Id}' already exists.";
            return false;
        }

        workspace.Project.Screens.Add(Clone(screen));
        return true;
    }

    /// <summary>Round trip keeps draft-local values from aliasing the caller's object.</summary>
    private ScreenDefinition Clone(ScreenDefinition screen)
        => serializer.Parse(serializer.Serialize(screen)).Value ?? screen;

    /// <summary>
    /// An id is refused if a project component already uses it or if it names a built-in library
    /// component, so project components can never shadow a platform one through this path.
    /// </summary>
    public bool TryAddComponent(ComponentDefinition component, out string error)
    {
        error = string.Empty;
        if (workspace.Project.Components.Any(item => string.Equals(item.Id, component.Id, StringComparison.Ordinal))
            || IndustrialComponentLibrary.IsBuiltin(component.Id))
        {
            error = $"Component '{component.Id}' already exists.";
            return false;
        }

        // Clone throws when ComponentDefinitionWriter.Copy cannot copy the definition, and that
        // exception leaves this method instead of turning into a false return.
        workspace.Project.Components.Add(Clone(component));
        return true;
    }

    /// <summary>
    /// The copy keeps the same id and name, so the stored definition is identical in identity to
    /// the argument, just a separate object. On failure, the message is rethrown with the component
    /// id in front of it.
    /// </summary>
    private ComponentDefinition Clone(ComponentDefinition component)
    {
        try
        {
            return ComponentDefinitionWriter.Copy(component, component.Id, component.Name);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidOperationException($"Component '{component.Id}' cannot be recorded: {ex.Message}");
        }
    }

    /// <summary>
    /// Only components stored in the project are editable. The project list is searched first, so a
    /// built-in id only produces the message about duplication when no project component with that
    /// id exists.
    /// </summary>
    private ComponentDefinition? FindEditableDefinition(string componentId, out string error)
    {
        if (workspace.Project.Components.FirstOrDefault(item => string.Equals(item.Id, componentId, StringComparison.Ordinal)) is { } custom)
        {
            error = string.Empty;
            return custom;
        }

        error = IndustrialComponentLibrary.IsBuiltin(componentId)
            ? $"Component '{componentId}' is provided by the platform and cannot be edited. Duplicate it into the project (DuplicateComponent), then edit the copy."
            : $"Component '{componentId}' does not exist in this project.";
        return null;
    }

    /// <summary>
    /// nodeId is null on every false return. The factory picks a node id that is not yet used by
    /// any node on this screen, and a null x or y keeps the position the factory chose.
    /// </summary>
    public bool TryAddNode(string screenId, string kind, double? x, double? y, out string? nodeId, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId) is not { } screen)
        {
            nodeId = null;
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        if (!SceneNodeFactory.TryCreate(kind, screen.Nodes.Select(node => node.Id), out var node, out error))
        {
            nodeId = null;
            return false;
        }

        node.X = x ?? node.X;
        node.Y = y ?? node.Y;
        SceneNodeFactory.ApplyDefaultGeometry(node);
        screen.Nodes.Add(node);
        nodeId = node.Id;
        return true;
    }

    /// <summary>
    /// A missing screen and a missing node give the same message, because the screen lookup is
    /// null-propagated into the node lookup. Parsing and validating the text value are left to
    /// NodePropertyWriter.
    /// </summary>
    public bool TrySetNodeProperty(string screenId, string nodeId, string property, string value, out string error)
    {
        error = string.Empty;
        var node = workspace.Project.FindScreen(screenId)?.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            error = $"Node '{nodeId}' does not exist on screen '{screenId}'.";
            return false;
        }

        return NodePropertyWriter.TryWrite(node, property, value, out error);
    }

    /// <summary>Moves and resizes nodes on a screen.</summary>
    public bool TryArrangeNodes(string screenId, System.Collections.Generic.IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId) is not { } screen)
        {
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        // Resolved whole before any write, so a bad id in the middle of a batch leaves the
        // screen untouched rather than arranged halfway.
        var resolved = new System.Collections.Generic.List<(SceneNode Node, NodeGeometryChange Change)>(changes.Count);
        foreach (NodeGeometryChange change in changes)
        {
            if (screen.Nodes.FirstOrDefault(item => string.Equals(item.Id, change.NodeId, StringComparison.Ordinal)) is not { } node)
            {
                error = $"Node '{change.NodeId}' does not exist on screen '{screenId}'.";
                return false;
            }

            resolved.Add((node, change));
        }

        // X, Y, Width and Height are copied exactly as given, with no clamping here. A node named
        // twice in one batch is resolved twice, and its last change wins because the writes run in
        // list order.
        foreach (var (node, change) in resolved)
        {
            node.X = change.X;
            node.Y = change.Y;
            node.Width = change.Width;
            node.Height = change.Height;
        }

        return true;
    }

    /// <summary>Places a component as one instance node, either on a screen or nested inside a
    /// component definition.</summary>
    public bool TryInstantiateComponent(string? screenId, string definitionId, System.Collections.Generic.IReadOnlyDictionary<string, string>? parameters, System.Collections.Generic.IReadOnlyDictionary<string, string>? bindings, string? context, string? containerId, double x, double y, double width, double height, out string? nodeId, out string error)
    {
        // nodeId starts as null, so every early return reports that no node was created.
        nodeId = null;
        error = string.Empty;
        // The definition is resolved through IndustrialComponentLibrary.Find with the project, and
        // its Id and Revision are copied into the new instance in both branches below.
        var definition = IndustrialComponentLibrary.Find(workspace.Project, definitionId);
        if (definition is null)
        {
            error = $"Component '{definitionId}' does not exist in this project.";
            return false;
        }

        // A non-empty containerId takes precedence: the instance is nested inside that editable
        // definition, and screenId is then ignored entirely.
        if (!string.IsNullOrEmpty(containerId))
        {
            // Nesting goes through ComponentDefinitionWriter, like every other definition edit.
            if (FindEditableDefinition(containerId!, out error) is not { } container)
            {
                return false;
            }

            if (!ComponentDefinitionWriter.TryAddNode(workspace.Project, container, "ComponentInstance", definitionId, x, y, out nodeId, out error))
            {
                return false;
            }

            var createdNested = nodeId!;
            // The instance TryAddNode just created is found again by its id, so that the fields
            // not passed to TryAddNode can be set: the definition revision, the context and the
            // size.
            var instance = container.Nodes.OfType<ComponentInstanceNode>().First(item => string.Equals(item.Id, createdNested, StringComparison.Ordinal));
            instance.DefinitionVersion = definition.Revision;
            instance.Context = context ?? string.Empty;
            instance.Width = width;
            instance.Height = height;
            // Each parameter is written through the container's writer under its key. On the first
            // refusal, the new instance is removed from the container again and nodeId goes back
            // to null.
            foreach (var parameter in parameters ?? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal))
            {
                if (!ComponentDefinitionWriter.TrySetNodeProperty(workspace.Project, container, createdNested, parameter.Key, parameter.Value, out error))
                {
                    container.Nodes.Remove(instance);
                    nodeId = null;
                    return false;
                }
            }

            foreach (var binding in bindings ?? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal))
            {
                // In the nested branch, a binding key only has to match the name of one of the
                // definition's parameters, and it is then written straight into ParameterBindings.
                // An unknown key removes the instance, like a failed parameter does.
                if (definition.Parameters.All(item => !string.Equals(item.Name, binding.Key, StringComparison.Ordinal)))
                {
                    error = $"Component '{definitionId}' has no parameter '{binding.Key}'. Parameters: {string.Join(", ", definition.Parameters.Select(item => item.Name))}.";
                    container.Nodes.Remove(instance);
                    nodeId = null;
                    return false;
                }

                instance.ParameterBindings[binding.Key] = binding.Value;
            }

            return true;
        }

        // Without a container, a screen is required. Supplying neither is refused with a message
        // that names both options.
        if (string.IsNullOrEmpty(screenId))
        {
            error = "An instance is placed either on a screen or inside a component definition.";
            return false;
        }

        if (workspace.Project.FindScreen(screenId!) is not { } screen)
        {
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        // The node id is derived from the definition id and made unique among the ids of the nodes
        // already on this screen.
        var id = SceneNodeFactory.NextId(definition.Id, screen.Nodes.Select(node => node.Id));
        var instanceNode = new ComponentInstanceNode(id) { DefinitionId = definition.Id, Context = context ?? string.Empty, DefinitionVersion = definition.Revision };
        // Default geometry is applied first, so the explicit position and size assigned below
        // overwrite whatever the defaults set.
        SceneNodeFactory.ApplyDefaultGeometry(instanceNode);
        instanceNode.X = x;
        instanceNode.Y = y;
        instanceNode.Width = width;
        instanceNode.Height = height;
        // The node is added before its parameters and bindings are written, because
        // TrySetComponentParameter and TryBindComponentParameter look the instance up on the
        // screen by id. Any refusal then removes it again.
        screen.Nodes.Add(instanceNode);
        nodeId = id;
        foreach (var parameter in parameters ?? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (!TrySetComponentParameter(screenId!, id, parameter.Key, parameter.Value, out error))
            {
                screen.Nodes.Remove(instanceNode);
                nodeId = null;
                return false;
            }
        }

        foreach (var binding in bindings ?? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (!TryBindComponentParameter(screenId!, id, binding.Key, binding.Value, out error))
            {
                screen.Nodes.Remove(instanceNode);
                nodeId = null;
                return false;
            }
        }

        return true;
    }

    /// <summary>Adds one atom to a component definition, not an instance.</summary>
    public bool TryAddComponentNode(string componentId, string kind, string? definitionId, double? x, double? y, out string? nodeId, out string error)
    {
        nodeId = null;
        error = string.Empty;
        if (FindEditableDefinition(componentId, out error) is not { } definition)
        {
            return false;
        }

        return ComponentDefinitionWriter.TryAddNode(workspace.Project, definition, kind, definitionId, x, y, out nodeId, out error);
    }

    /// <summary>Without a node id this writes a property of the definition itself; with one it writes
    /// a property of that atom.</summary>
    public bool TrySetComponentProperty(string componentId, string? nodeId, string property, string value, out string error)
    {
        error = string.Empty;
        if (FindEditableDefinition(componentId, out error) is not { } definition)
        {
            return false;
        }

        // A blank node id means a property of the definition itself. That write goes straight to
        // the writer without a rehearsal on a copy.
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return ComponentDefinitionWriter.TrySetProperty(workspace.Project, definition, property, value, out error);
        }

        // Validated against a copy first, so a value the atom cannot accept is refused before
        // anything of the definition changes.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TrySetNodeProperty(workspace.Project, rehearsal, nodeId!, property, value, out error))
        {
            return false;
        }

        // This repeats the write that just succeeded on the copy, now on the live definition, and
        // its own result is returned. The rehearsal copy is discarded.
        return ComponentDefinitionWriter.TrySetNodeProperty(workspace.Project, definition, nodeId!, property, value, out error);
    }

    public bool TryDeleteComponentNodes(string componentId, System.Collections.Generic.IReadOnlyList<string> nodeIds, out string error)
    {
        error = string.Empty;
        if (FindEditableDefinition(componentId, out error) is not { } definition)
        {
            return false;
        }

        // Validated against a copy first, for the same reason as above: a batch with one unknown id
        // deletes nothing.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TryDeleteNodes(rehearsal, nodeIds, out error))
        {
            return false;
        }

        // Reached only when the same id list deleted cleanly from the copy. The live definition
        // gets exactly the ids that passed the rehearsal.
        return ComponentDefinitionWriter.TryDeleteNodes(definition, nodeIds, out error);
    }

    public bool TryArrangeComponentNodes(string componentId, System.Collections.Generic.IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        error = string.Empty;
        if (FindEditableDefinition(componentId, out error) is not { } definition)
        {
            return false;
        }

        // Resolved against a copy first, so a change that cannot be applied leaves the
        // definition untouched.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TryArrangeNodes(rehearsal, changes, out error))
        {
            return false;
        }

        // Like the deletions above, the live definition is arranged only after the identical
        // change list has been applied to the copy without error.
        return ComponentDefinitionWriter.TryArrangeNodes(definition, changes, out error);
    }

    /// <summary>Applies an interface request to the component, then reconciles its instances.</summary>
    public bool TryDefineComponentInterface(string componentId, ComponentInterfaceRequest request, out string error)
    {
        error = string.Empty;
        if (FindEditableDefinition(componentId, out error) is not { } definition)
        {
            return false;
        }

        if (!ComponentDefinitionWriter.TryApplyInterface(workspace.Project, definition, request, out error))
        {
            return false;
        }

        // Reconciliation runs only after the interface was applied, and it covers the project's
        // instances of this definition. A refused request returns before this point, so the
        // instances are not touched.
        ComponentDefinitionWriter.ReconcileInstances(workspace.Project, definition);
        return true;
    }

    /// <summary>Adds a faceplate to <see cref="MetaProject.Faceplates"/> and, when a component is
    /// named, attaches it to that component.</summary>
    public bool TryAddFaceplate(FaceplateDefinition faceplate, string? componentId, out string error)
    {
        error = string.Empty;
        // A faceplate id must be free both among faceplates and among components. FindComponent
        // searches project components and then the library, so built-in component ids are taken as
        // well.
        if (workspace.Project.FindFaceplate(faceplate.Id) is not null || FindComponent(workspace.Project, faceplate.Id) is not null)
        {
            error = $"'{faceplate.Id}' already exists.";
            return false;
        }

        // The target component is optional. When one is named, it must be an editable project
        // component. A built-in id gets the duplication advice from FindEditableDefinition, and
        // any other unknown id gets a message about the faceplate.
        if (!string.IsNullOrWhiteSpace(componentId) && FindEditableDefinition(componentId!, out var editableError) is null)
        {
            error = IndustrialComponentLibrary.IsBuiltin(componentId!)
                ? editableError
                : $"Component '{componentId}' does not exist, so the faceplate cannot present it.";
            return false;
        }

        // Cloned so the project does not alias the caller's object.
        workspace.Project.Faceplates.Add((FaceplateDefinition)Clone(faceplate));
        if (!string.IsNullOrWhiteSpace(componentId))
        {
            // The link is written after the faceplate has been stored. Because the editable check
            // above succeeded, FindComponent resolves to the project's own component, and that
            // component's FaceplateId is set to this faceplate.
            FindComponent(workspace.Project, componentId)!.FaceplateId = faceplate.Id;
        }

        return true;
    }

    public bool TryAddFaceplateNode(string faceplateId, string kind, string? definitionId, double? x, double? y, out string nodeId, out string error)
    {
        // The out parameter is non-nullable, so null! acts as the placeholder when the faceplate
        // lookup fails. The writer assigns the real id on success.
        nodeId = null!;
        error = string.Empty;
        if (FindEditableFaceplate(faceplateId, out error) is not { } definition)
        {
            return false;
        }

        // A faceplate goes through the same ComponentDefinitionWriter calls as a component
        // definition, since FaceplateDefinition converts to ComponentDefinition.
        return ComponentDefinitionWriter.TryAddNode(workspace.Project, definition, kind, definitionId, x, y, out nodeId, out error);
    }

    /// <summary>Without a node id this writes a property of the faceplate itself; with one it writes
    /// a property of that atom.</summary>
    public bool TrySetFaceplateProperty(string faceplateId, string? nodeId, string property, string value, out string error)
    {
        error = string.Empty;
        if (FindEditableFaceplate(faceplateId, out error) is not { } definition)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return ComponentDefinitionWriter.TrySetProperty(workspace.Project, definition, property, value, out error);
        }

        // Same rehearsal as for component node properties: the write is tried on a copy, and the
        // live faceplate changes only if the copy accepted it.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TrySetNodeProperty(workspace.Project, rehearsal, nodeId!, property, value, out error))
        {
            return false;
        }

        return ComponentDefinitionWriter.TrySetNodeProperty(workspace.Project, definition, nodeId!, property, value, out error);
    }

    public bool TryDeleteFaceplateNodes(string faceplateId, System.Collections.Generic.IReadOnlyList<string> nodeIds, out string error)
    {
        error = string.Empty;
        if (FindEditableFaceplate(faceplateId, out error) is not { } definition)
        {
            return false;
        }

        // Deleting from the copy first means a batch that the writer refuses removes nothing from
        // the live faceplate.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TryDeleteNodes(rehearsal, nodeIds, out error))
        {
            return false;
        }

        return ComponentDefinitionWriter.TryDeleteNodes(definition, nodeIds, out error);
    }

    public bool TryArrangeFaceplateNodes(string faceplateId, System.Collections.Generic.IReadOnlyList<NodeGeometryChange> changes, out string error)
    {
        error = string.Empty;
        if (FindEditableFaceplate(faceplateId, out error) is not { } definition)
        {
            return false;
        }

        // The change list must apply cleanly to the copy before the live faceplate is arranged.
        var rehearsal = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        if (!ComponentDefinitionWriter.TryArrangeNodes(rehearsal, changes, out error))
        {
            return false;
        }

        return ComponentDefinitionWriter.TryArrangeNodes(definition, changes, out error);
    }

    /// <summary>
    /// Uses the faceplate-specific interface writer and, unlike TryDefineComponentInterface, does
    /// not call ReconcileInstances afterwards.
    /// </summary>
    public bool TryDefineFaceplateInterface(string faceplateId, ComponentInterfaceRequest request, out string error)
    {
        error = string.Empty;
        if (FindEditableFaceplate(faceplateId, out error) is not { } definition)
        {
            return false;
        }

        return ComponentDefinitionWriter.TryApplyFaceplateInterface(workspace.Project, definition, request, out error);
    }

    /// <summary>The project's faceplate for this id, or null with <paramref name="error"/> telling the
    /// agent what actually stands there — a component asked to edit as a faceplate says so, rather than
    /// claiming the id does not exist.</summary>
    private FaceplateDefinition? FindEditableFaceplate(string faceplateId, out string error)
    {
        if (workspace.Project.FindFaceplate(faceplateId) is { } faceplate)
        {
            error = string.Empty;
            return faceplate;
        }

        // FindComponent also finds built-in library components, so a built-in id gets the
        // component explanation rather than the message saying the faceplate does not exist.
        error = FindComponent(workspace.Project, faceplateId) is not null
            ? $"'{faceplateId}' is a component. A component publishes an interface; a faceplate presents one."
            : $"Faceplate '{faceplateId}' does not exist in this project.";
        return null;
    }

    /// <summary>
    /// A blank id returns null without any lookup. Project components are searched before the
    /// library, which is looked up with the project's Style, so a project component hides a library
    /// entry that has the same id.
    /// </summary>
    private static ComponentDefinition? FindComponent(MetaProject project, string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : project.Components.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal))
                ?? IndustrialComponentLibrary.Find(id, project.Style);

    /// <summary>
    /// Only component instance nodes qualify: a plain node with this id gets the same refusal as a
    /// missing one. The mapping is passed on unchanged, null included.
    /// </summary>
    public bool TrySetInstanceCommandMapping(string screenId, string nodeId, string command, ComponentCommandMappingDefinition? mapping, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId)?.Nodes.OfType<ComponentInstanceNode>().FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal)) is not { } instance)
        {
            error = $"Node '{nodeId}' is not a component instance on screen '{screenId}'.";
            return false;
        }

        return ComponentDefinitionWriter.TrySetCommandMapping(workspace.Project, instance, command, mapping, out error);
    }

    /// <summary>Starting point for project specific behaviour. The copy gets a new identity; editing it
    /// never changes the component it came from.</summary>
    public bool TryDuplicateComponent(string sourceId, string newId, string? name, out string error)
    {
        // The source may be a project component or anything else IndustrialComponentLibrary.Find
        // resolves for this project, so built-in components can serve as the source.
        error = string.Empty;
        if (IndustrialComponentLibrary.Find(workspace.Project, sourceId) is not { } source)
        {
            error = $"Component '{sourceId}' does not exist in this project.";
            return false;
        }

        // A new id must not collide with any project component, project faceplate or built-in
        // component.
        if (workspace.Project.Components.Any(item => string.Equals(item.Id, newId, StringComparison.Ordinal))
            || workspace.Project.FindFaceplate(newId) is not null
            || IndustrialComponentLibrary.IsBuiltin(newId))
        {
            error = $"Component id '{newId}' is already used.";
            return false;
        }

        ComponentDefinition copy;
        try
        {
            // A copy failure is reported through error and false here, whereas TryAddComponent
            // lets the same kind of exception propagate.
            copy = ComponentDefinitionWriter.Copy(source, newId, name);
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            return false;
        }

        // The copy is a new object produced by the writer, so it is stored directly without a
        // further clone.
        workspace.Project.Components.Add(copy);
        return true;
    }

    /// <summary>Repeated placement in one edit. Each placement is one instance node carrying its own
    /// parameter values and geometry. <paramref name="context"/> is shared by every node created from
    /// these placements.</summary>
    public bool TryInstantiateComponents(string screenId, string definitionId, System.Collections.Generic.IReadOnlyList<ComponentPlacement> placements, string? context, out System.Collections.Generic.IReadOnlyList<string> nodeIds, out string error)
    {
        // nodeIds refers to this same list from the start, so the caller sees it filled on success
        // and empty after any failure.
        var created = new System.Collections.Generic.List<string>(placements.Count);
        nodeIds = created;
        if (workspace.Project.FindScreen(screenId) is not { } screen)
        {
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        foreach (var placement in placements)
        {
            // Each placement goes through the single-instance path with no container, so it is
            // always placed on the screen and gets that path's own cleanup when its parameters or
            // bindings are refused.
            if (!TryInstantiateComponent(screenId, definitionId, placement.Parameters, placement.Bindings, context, null, placement.X, placement.Y, placement.Width, placement.Height, out var id, out error))
            {
                // A failed placement has already removed its own node, so only the earlier
                // successful ones are removed here. For example, if the third of three placements
                // fails, nodes one and two are removed here and the list is cleared.
                foreach (var createdId in created)
                {
                    screen.Nodes.Remove(screen.Nodes.First(node => string.Equals(node.Id, createdId, StringComparison.Ordinal)));
                }

                created.Clear();
                return false;
            }

            created.Add(id!);
        }

        // An empty placement list returns true with an empty nodeIds list.
        error = string.Empty;
        return true;
    }

    /// <summary>Places a process connection on a screen; <see cref="ProcessConnectionWriter"/> validates
    /// it before it is added.</summary>
    public bool TryAddProcessConnection(string screenId, ProcessConnectionDefinition connection, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId) is not { } screen)
        {
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        // Connection ids only need to be unique within their own screen; the same id may appear on
        // another screen.
        if (screen.Connections.Any(item => string.Equals(item.Id, connection.Id, StringComparison.Ordinal)))
        {
            error = $"Connection '{connection.Id}' already exists on screen '{screenId}'.";
            return false;
        }

        // The lambda lets the writer resolve component definitions by id through this project
        // while it validates the connection.
        return ProcessConnectionWriter.TryAddValidated(screen, connection, id => IndustrialComponentLibrary.Find(workspace.Project, id), out error);
    }

    /// <summary>Sets one property of a process connection through
    /// <see cref="ProcessConnectionWriter.TrySetValidated"/>.</summary>
    public bool TrySetProcessConnectionProperty(string screenId, string connectionId, string property, string value, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId) is not { } screen)
        {
            error = $"Screen '{screenId}' does not exist.";
            return false;
        }

        if (screen.Connections.FirstOrDefault(item => string.Equals(item.Id, connectionId, StringComparison.Ordinal)) is not { } connection)
        {
            error = $"Process connection '{connectionId}' does not exist on screen '{screenId}'.";
            return false;
        }

        // Only the screen and the connection are located here. Validating the property name and
        // value is left to the writer, which gets the same component resolver as when adding.
        return ProcessConnectionWriter.TrySetValidated(screen, connection, property, value, id => IndustrialComponentLibrary.Find(workspace.Project, id), out error);
    }

    /// <summary>Both go through <see cref="EditComponentParameter"/>, so a parameter a component does not
    /// have is refused and the instance left exactly as it was.</summary>
    public bool TryBindComponentParameter(string screenId, string nodeId, string parameter, string source, out string error)
        => EditComponentParameter(screenId, nodeId, parameter, source, asSource: true, out error);

    /// <summary>
    /// The value path of EditComponentParameter: the text becomes an override, or it clears the
    /// override when it equals the parameter's default.
    /// </summary>
    public bool TrySetComponentParameter(string screenId, string nodeId, string parameter, string value, out string error)
        => EditComponentParameter(screenId, nodeId, parameter, value, asSource: false, out error);

    /// <summary>One path for both writes. Deciding first what the named parameter is lets the agent be
    /// refused with a message naming a real setting instead of having a value dropped on the floor.</summary>
    private bool EditComponentParameter(string screenId, string nodeId, string parameter, string value, bool asSource, out string error)
    {
        error = string.Empty;
        // A missing screen, a missing node and a node that is not a component instance all give
        // this single message.
        if (workspace.Project.FindScreen(screenId)?.Nodes.FirstOrDefault(item => item is ComponentInstanceNode && string.Equals(item.Id, nodeId, StringComparison.Ordinal)) is not ComponentInstanceNode instance)
        {
            error = $"Node '{nodeId}' is not a component instance on screen '{screenId}'.";
            return false;
        }

        // The instance stores only a definition id, so the definition can fail to resolve here,
        // and then nothing is written.
        if (IndustrialComponentLibrary.Find(workspace.Project, instance.DefinitionId) is not { } definition)
        {
            error = $"The definition '{instance.DefinitionId}' of instance '{nodeId}' is not available.";
            return false;
        }

        // From here on, entries are stored under definedParameter.Name as returned by
        // ComponentParameterSemantics.Find, not under the raw parameter argument.
        if (ComponentParameterSemantics.Find(definition, parameter) is not { } definedParameter)
        {
            var names = string.Join(", ", definition.Parameters.Select(item => item.Name));
            error = $"Component '{definition.Id}' has no parameter '{parameter}'. Parameters: {names}.";
            return false;
        }

        if (asSource)
        {
            // Bindings are accepted only for slots that IsBindable allows. The refusal lists the
            // bindable slots, or says "none" when the definition has no bindable slot.
            if (!ComponentParameterSemantics.IsBindable(definedParameter))
            {
                var bindable = string.Join(", ", definition.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(item => item.Name));
                error = $"'{definedParameter.Name}' of component '{definition.Id}' is not a binding slot; it takes a value. " +
                    $"Bindable slots: {(bindable.Length == 0 ? "none" : bindable)}.";
                return false;
            }

            // A blank or whitespace source removes an existing binding, which is how a slot is
            // unbound. Any other text replaces the previous binding.
            if (string.IsNullOrWhiteSpace(value))
            {
                instance.ParameterBindings.Remove(definedParameter.Name);
            }
            else
            {
                instance.ParameterBindings[definedParameter.Name] = value;
            }

            return true;
        }

        // Setting a value back to the parameter's default removes the override instead of storing it.
        if (string.Equals(value, definedParameter.DefaultValue, StringComparison.Ordinal))
        {
            instance.Overrides.Remove(definedParameter.Name);
        }
        else
        {
            // Any other value becomes or replaces the override. For example, with a default of
            // "0", setting "5" stores the override and setting "0" afterwards removes it.
            instance.Overrides[definedParameter.Name] = value;
        }

        return true;
    }

    /// <summary>
    /// Any node on the screen can take a property binding, not only component instances. Inserting
    /// or replacing the binding is left to PropertyBindingWriter.UpsertBinding.
    /// </summary>
    public bool TrySetPropertyBinding(string screenId, string nodeId, PropertyBindingDefinition binding, out string error)
    {
        error = string.Empty;
        if (workspace.Project.FindScreen(screenId)?.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal)) is not { } node)
        {
            error = $"Node '{nodeId}' does not exist on screen '{screenId}'.";
            return false;
        }

        PropertyBindingWriter.UpsertBinding(node, binding);
        return true;
    }

    /// <summary>Every deletion is resolved before anything is removed; deleted tags may name a
    /// replacement that inherits their node references.</summary>
    public bool TryDeleteEntities(System.Collections.Generic.IReadOnlyList<AgentDeletion> deletions, string? replacementTagId, out string error)
    {
        error = string.Empty;
        var project = workspace.Project;
        var deletedTags = new System.Collections.Generic.List<TagDefinition>();
        var deletedScreens = new System.Collections.Generic.List<ScreenDefinition>();
        var deletedDevices = new System.Collections.Generic.List<DeviceDefinition>();
        var deletedConnections = new System.Collections.Generic.List<ConnectionDefinition>();
        var deletedComponents = new System.Collections.Generic.List<ComponentDefinition>();
        var deletedFaceplates = new System.Collections.Generic.List<FaceplateDefinition>();
        var deletedNodes = new System.Collections.Generic.List<(ScreenDefinition Screen, SceneNode Node)>();
        // Resolution pass: the first unknown id or unsupported type returns before anything is
        // removed. Type names are matched exactly as written, including case.
        foreach (var deletion in deletions)
        {
            switch (deletion.Type)
            {
                case "tag":
                    if (project.FindTag(deletion.Id) is not { } tag) { return Missing("Tag", deletion.Id, out error); }
                    deletedTags.Add(tag);
                    break;
                case "screen":
                    if (project.FindScreen(deletion.Id) is not { } screen) { return Missing("Screen", deletion.Id, out error); }
                    deletedScreens.Add(screen);
                    break;
                case "device":
                    if (project.FindDevice(deletion.Id) is not { } device) { return Missing("Device", deletion.Id, out error); }
                    deletedDevices.Add(device);
                    break;
                case "connection":
                    if (project.FindConnection(deletion.Id) is not { } connection) { return Missing("Connection", deletion.Id, out error); }
                    deletedConnections.Add(connection);
                    break;
                case "component":
                    // Only project components can be deleted; a built-in library id is reported as
                    // missing.
                    if (project.Components.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal)) is not { } component) { return Missing("Component", deletion.Id, out error); }
                    deletedComponents.Add(component);
                    break;
                case "faceplate":
                    // Faceplates live in their own collection, not among the components.
                    if (project.Faceplates.FirstOrDefault(item => string.Equals(((ComponentDefinition)item).Id, deletion.Id, StringComparison.Ordinal)) is not { } faceplate) { return Missing("Faceplate", deletion.Id, out error); }
                    deletedFaceplates.Add(faceplate);
                    break;
                case "node":
                    // A node can be deleted only with its ScreenId. A missing screen and a missing
                    // node both report the node as missing.
                    var owner = project.FindScreen(deletion.ScreenId ?? string.Empty);
                    var node = owner?.Nodes.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
                    if (owner is null || node is null) { return Missing("Node", deletion.Id, out error); }
                    deletedNodes.Add((owner, node));
                    break;
                default:
                    error = $"Deleting a '{deletion.Type}' is not supported.";
                    return false;
            }
        }

        // A replacement is considered only when a non-blank id was given and at least one tag is
        // being deleted. Otherwise references to deleted tags are left as they are.
        if (!string.IsNullOrWhiteSpace(replacementTagId) && deletedTags.Count > 0)
        {
            if (project.FindTag(replacementTagId!) is not { } replacement)
            {
                error = $"Replacement tag '{replacementTagId}' does not exist.";
                return false;
            }

            foreach (var tag in deletedTags)
            {
                // Each deleted tag must differ from the replacement and share its DataType. For
                // example, deleting T1 and T2 with replacement T2 fails on T2, and nothing at all
                // has changed at that point.
                if (string.Equals(replacement.Id, tag.Id, StringComparison.Ordinal) || replacement.DataType != tag.DataType)
                {
                    error = $"Tag '{replacement.Id}' cannot replace '{tag.Id}': a replacement must exist, differ " +
                        "from what it replaces and have the same data type.";
                    return false;
                }
            }

            // References are rewritten across every node that ProjectReferenceIndex.Nodes yields,
            // and this happens before any removal, so it also covers nodes on screens that are
            // about to be deleted.
            foreach (var (_, node) in ProjectReferenceIndex.Nodes(project))
            {
                ReplaceTagReferences(node, deletedTags, replacement.Id);
            }
        }

        // Removal pass. It is reached only after every deletion has resolved and any replacement
        // has been checked.
        foreach (var tag in deletedTags) { project.Tags.Remove(tag); }
        foreach (var screen in deletedScreens) { project.Screens.Remove(screen); }
        foreach (var device in deletedDevices) { project.Devices.Remove(device); }
        foreach (var connection in deletedConnections) { project.Connections.Remove(connection); }
        foreach (var component in deletedComponents) { project.Components.Remove(component); }
        foreach (var faceplate in deletedFaceplates) { project.Faceplates.Remove(faceplate); }
        foreach (var (owner, node) in deletedNodes) { owner.Nodes.Remove(node); }
        return true;
    }

    /// <summary>All of a batch is resolved before any connection is removed, so one unknown id
    /// removes nothing.</summary>
    public bool TryDeleteProcessConnections(System.Collections.Generic.IReadOnlyList<AgentDeletion> deletions, out string error)
    {
        error = string.Empty;
        var resolved = new System.Collections.Generic.List<(ScreenDefinition Screen, ProcessConnectionDefinition Connection)>();
        foreach (var deletion in deletions)
        {
            // A blank ScreenId or an unknown screen fails at once, since connection ids are only
            // unique within one screen. The message shows "?" when no screen id was given.
            var screen = string.IsNullOrEmpty(deletion.ScreenId) ? null : workspace.Project.FindScreen(deletion.ScreenId!);
            var connection = screen?.Connections.FirstOrDefault(item => string.Equals(item.Id, deletion.Id, StringComparison.Ordinal));
            if (screen is null || connection is null)
            {
                error = $"Process connection '{deletion.Id}' does not exist on screen " +
                    $"'{deletion.ScreenId ?? "?"}'.";
                return false;
            }

            resolved.Add((screen, connection));
        }

        // The removal pass runs only when every entry resolved; an empty batch returns true with
        // no change.
        foreach (var (screen, connection) in resolved)
        {
            screen.Connections.Remove(connection);
        }

        return true;
    }

    /// <summary>Mirrors the properties the impact analysis of tag references enumerates, so every
    /// place a deleted tag was named names the replacement.</summary>
    private static void ReplaceTagReferences(SceneNode node, System.Collections.Generic.IReadOnlyList<TagDefinition> deleted, string replacementId)
    {
        // NodePropertyCatalog.Common is given only this node, and the result is narrowed to the
        // properties the catalog marks as tag references.
        foreach (var property in NodePropertyCatalog.Common([node]).Where(item => NodePropertyCatalog.IsTagReference(item.PropertyName)))
        {
            // Each value is converted to text, so it can be compared by ordinal equality with the
            // ids of the deleted tags.
            var current = Convert.ToString(property.Read(node));
            if (deleted.Any(tag => string.Equals(tag.Id, current, StringComparison.Ordinal)))
            {
                NodePropertyWriter.TryWrite(node, property.PropertyName, replacementId, out _);
            }
        }

        // Property bindings that take their source from a deleted tag are redirected to the
        // replacement in place.
        foreach (var binding in node.PropertyBindings.Where(item => deleted.Any(tag => string.Equals(tag.Id, item.SourceTagId, StringComparison.Ordinal))))
        {
            binding.SourceTagId = replacementId;
        }
    }

    /// <summary>
    /// Builds a new ProjectDirectoryService on each call, with the serializer shared with the
    /// screen clones, and saves the whole workspace.
    /// </summary>
    public System.Threading.Tasks.Task SaveAsync(System.Threading.CancellationToken cancellationToken = default)
        => new ProjectDirectoryService(serializer).SaveAsync(workspace, cancellationToken);

    /// <summary>
    /// Always returns false, so callers can write return Missing(...) and pass the error on in a
    /// single statement.
    /// </summary>
    internal static bool Missing(string type, string id, out string error)
    {
        error = $"{type} '{id}' does not exist.";
        return false;
    }
}
