/*
 * Turns one agent-requested operation into calls on an IProjectEditTarget and writes short before
 * and after text for the change. TryApply switches on the operation's Kind string and checks that
 * the payload fields that kind needs are present (and, for geometry, finite and positive). It then
 * calls the matching Try method on the target, which reports its own failure through the shared
 * error out parameter. On success it replaces entityId with the id of what was produced or
 * changed, and fills before and after from the operation, from the project's current state, or
 * from both. EntityTypeOf, TitleOf and KindOf map the same Kind strings to display labels, and the
 * private helpers format tags and interface requests and look up scene nodes and their current
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DrareTor.ProjectModel;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

public static class ProjectOperationApplier
{
    /// <summary>
    /// Applies one operation, reporting the entity it produced (those handlers with at
    /// most one) and a short description of the state before and after it.
    /// </summary>
    public static bool TryApply(
        IProjectEditTarget target,
        AgentOperation operation,
        out string? entityId,
        out string? before,
        out string? after,
        out string error)
    {
        // entityId starts as the operation's own id, so a rejected operation still reports it;
        // each successful case overwrites it with the id of what it produced or changed. before
        // and after stay null unless a case fills them.
        entityId = operation.EntityId;
        before = null;
        after = null;

        // The case labels are matched by the C# string switch, which is exact and case-sensitive,
        // so "createDevice" falls to the default case. Every early return goes through Fail or a
        // target Try method, both of which set error before returning false.
        switch (operation.Kind)
        {
            case "CreateConnectionDevice":
                // Both payloads are needed because the target receives them together in a single
                // call; a missing one fails before anything is written.
                if (operation.Connection is null || operation.Device is null)
                {
                    return Fail("The operation is missing its connection or device payload.", out error);
                }

                if (!target.TryAddConnectionDevice(operation.Connection, operation.Device, out error))
                {
                    return false;
                }

                entityId = operation.Device.Id;
                // Only the after text is produced for creations; before stays null because nothing
                // existed.
                after = $"{operation.Connection.Name} at {operation.Connection.Host}:{operation.Connection.Port}, device {operation.Device.Name}";
                return true;

            case "CreateDevice":
                if (operation.Device is null)
                {
                    return Fail("The operation is missing its device payload.", out error);
                }

                if (!target.TryAddDevice(operation.Device, out error))
                {
                    return false;
                }

                entityId = operation.Device.Id;
                after = $"device {operation.Device.Name} on connection {operation.Device.ConnectionId}";
                return true;

            case "CreateTags":
                if (operation.Tags is not { Count: > 0 })
                {
                    return Fail("The operation carries no tags.", out error);
                }

                if (!target.TryAddTags(operation.Tags, out error))
                {
                    return false;
                }

                // An id is reported only when exactly one tag was created; a batch has no single
                // entity, so entityId becomes null.
                entityId = operation.Tags.Count == 1 ? operation.Tags[0].Id : null;
                // At most five names are listed. For example, seven tags give "7 tag(s): "
                // followed by the first five names and then ", …"; three tags list all three with
                // no ellipsis.
                after = $"{operation.Tags.Count} tag(s): {string.Join(", ", operation.Tags.Take(5).Select(tag => tag.Name))}{(operation.Tags.Count > 5 ? ", …" : string.Empty)}";
                return true;

            // A patch updates the existing tag in place, keeping its id.
            case "UpdateTag" or "CreateAlarm" when operation.TagPatch is { } agentPatch:
            {
                // This guarded case comes before the plain UpdateTag/CreateAlarm case, so an
                // operation carrying a TagPatch is handled here. One without a patch fails the
                // when clause and reaches the later case. The tag is looked up by ordinal id
                // match, and its full description is captured before the patch is applied.
                var existing = target.Project.Tags.FirstOrDefault(tag => string.Equals(tag.Id, agentPatch.TagId, StringComparison.Ordinal));
                if (existing is null)
                {
                    return Fail($"Tag '{agentPatch.TagId}' does not exist.", out error);
                }

                before = DescribeTag(existing);
                if (!target.TryPatchTag(agentPatch, out error))
                {
                    return false;
                }

                // The tag is read again by id instead of reusing existing, so the after text
                // describes whatever object the project holds once the patch is done. If none is
                // found, the earlier object is described instead.
                var patched = target.Project.Tags.FirstOrDefault(tag => string.Equals(tag.Id, agentPatch.TagId, StringComparison.Ordinal));
                entityId = agentPatch.TagId;
                after = patched is null ? DescribeTag(existing) : DescribeTag(patched);
                return true;
            }

            case "UpdateTag":
            case "CreateAlarm":
            {
                // Without a patch the operation carries the complete next state of
                // a tag the project already holds, and it is replaced in place.
                if (operation.TagId is not { Length: > 0 } tagId || operation.Tags is not { Count: 1 } updatedTags)
                {
                    return Fail("The operation is missing the tag it updates.", out error);
                }

                // This branch is reached only when the TagId is non-empty and Tags holds exactly
                // one entry, which is taken as the tag's complete next state. A missing id or a
                // list of zero or several tags fails above.
                var existingTag = target.Project.Tags.FirstOrDefault(tag => string.Equals(tag.Id, tagId, StringComparison.Ordinal));
                if (existingTag is null)
                {
                    return Fail($"Tag '{tagId}' does not exist.", out error);
                }

                var updated = updatedTags[0];
                // Only the two alarm limits are described here, with "none" for a null limit, e.g.
                // "low=10, high=none". The full field list of DescribeTag is used only by the
                // patch path.
                before = $"low={existingTag.LowAlarm?.ToString() ?? "none"}, high={existingTag.HighAlarm?.ToString() ?? "none"}";
                if (!target.TryUpdateTag(tagId, updated, out error))
                {
                    return false;
                }

                // The id comes from the request, not from the replacement tag, because the
                // replacement is written in place under that id.
                entityId = tagId;
                after = $"low={updated.LowAlarm?.ToString() ?? "none"}, high={updated.HighAlarm?.ToString() ?? "none"}";
                return true;
            }

            case "CreateScreen":
                if (operation.Screen is null)
                {
                    return Fail("The operation is missing its screen payload.", out error);
                }

                if (!target.TryAddScreen(operation.Screen, out error))
                {
                    return false;
                }

                entityId = operation.Screen.Id;
                // Example: a screen named Main with design size 1920 by 1080 reads "screen 'Main'
                // 1920×1080".
                after = $"screen '{operation.Screen.Name}' {operation.Screen.DesignWidth}×{operation.Screen.DesignHeight}";
                return true;

            case "CreateComponent":
                if (operation.Component is null)
                {
                    return Fail("The operation is missing its component payload.", out error);
                }

                if (!target.TryAddComponent(operation.Component, out error))
                {
                    return false;
                }

                entityId = operation.Component.Id;
                after = $"component '{operation.Component.Name}'";
                return true;

            case "AddNode":
                if (operation.ScreenId is not { Length: > 0 } addNodeScreenId
                    || operation.NodeKind is not { Length: > 0 } placedKind)
                {
                    return Fail("The operation is missing the screen or the node kind.", out error);
                }

                // X and Y are passed through as given, possibly null. The target allocates the
                // node's id and returns it, which becomes entityId.
                if (!target.TryAddNode(addNodeScreenId, placedKind, operation.X, operation.Y, out var addedNodeId, out error))
                {
                    return false;
                }

                entityId = addedNodeId;
                // A NodeId supplied with the operation is never passed to the target. When one is
                // present, the after text records that it was ignored and names the id that was
                // allocated instead.
                after = $"{placedKind} node on '{addNodeScreenId}'"
                    + (operation.NodeId is { Length: > 0 } requestedId
                        ? $" (requested id '{requestedId}' was not used; the palette allocated '{addedNodeId}')"
                        : string.Empty);
                return true;

            case "InstantiateComponent":
                if (operation.DefinitionId is not { Length: > 0 } instantiatedDefinitionId)
                {
                    return Fail("The operation is missing the component definition.", out error);
                }

                // The instance goes on a screen or inside a component definition;
                // one of the two is required.
                var hostComponentId = operation.ComponentId;
                // Either a non-empty ScreenId or a non-empty ComponentId is enough. When both are
                // present, both go to the target, and the after text names only the host
                // component.
                if ((operation.ScreenId is not { Length: > 0 })
                    && (hostComponentId is not { Length: > 0 }))
                {
                    return Fail("The operation is missing the screen or the component definition to place the instance in.", out error);
                }

                // Missing geometry falls back to position (0, 0) and size 160 by 80. Parameters,
                // bindings and context are forwarded unchanged, possibly null.
                if (!target.TryInstantiateComponent(
                        operation.ScreenId,
                        instantiatedDefinitionId,
                        operation.Parameters,
                        operation.Bindings,
                        operation.Context,
                        hostComponentId,
                        operation.X ?? 0,
                        operation.Y ?? 0,
                        operation.Width ?? 160,
                        operation.Height ?? 80,
                        out var instanceId,
                        out error))
                {
                    return false;
                }

                entityId = instanceId;
                // Example: definition "pump" on screen "s1" with parameter Size=2 and no bindings
                // gives "instance of 'pump' on 's1' with Size=2".
                after = $"instance of '{instantiatedDefinitionId}' "
                    + (hostComponentId is { Length: > 0 }
                        ? $"inside component '{hostComponentId}'"
                        : $"on '{operation.ScreenId}'")
                    + (operation.Parameters is { Count: > 0 }
                        ? $" with {string.Join(", ", operation.Parameters.Select(item => $"{item.Key}={item.Value}"))}"
                        : string.Empty)
                    + (operation.Bindings is { Count: > 0 }
                        ? $" bound to {string.Join(", ", operation.Bindings.Select(item => $"{item.Key} → {item.Value}"))}"
                        : string.Empty);
                return true;

            case "InstantiateComponents":
            {
                if (operation.ScreenId is not { Length: > 0 } placementScreenId)
                {
                    return Fail("The operation is missing the screen the instances go on.", out error);
                }

                if (operation.DefinitionId is not { Length: > 0 } placedDefinitionId)
                {
                    return Fail("The operation is missing the component definition.", out error);
                }

                if (operation.Instances is not { Count: > 0 } placements)
                {
                    return Fail("The operation carries no placements.", out error);
                }

                // Each placement is wrapped in a NodeGeometryChange with the id "placement" so the
                // same IsUsable check used for arrangements applies. One bad placement rejects the
                // whole batch before the target is called.
                if (placements.Any(placement => !IsUsable(new NodeGeometryChange("placement", placement.X, placement.Y, placement.Width, placement.Height))))
                {
                    return Fail("A placement has a non-finite position or a non-positive size.", out error);
                }

                if (!target.TryInstantiateComponents(placementScreenId, placedDefinitionId, placements, operation.Context, out var placedInstanceIds, out error))
                {
                    return false;
                }

                // As with tags, only a single placed instance yields an entityId; several
                // instances leave it null.
                entityId = placedInstanceIds.Count == 1 ? placedInstanceIds[0] : null;
                // The parameter list is appended only when at least one placement carries
                // parameters. Each placement's parameters are joined with ", " and the placements
                // are then joined the same way.
                after = $"{placements.Count} instance(s) of '{placedDefinitionId}' on '{placementScreenId}'"
                    + (placements.Any(placement => placement.Parameters.Count > 0)
                        ? ": " + string.Join(", ", placements.Select(placement =>
                            string.Join(", ", placement.Parameters.Select(item => $"{item.Key}={item.Value}"))))
                        : string.Empty);
                return true;
            }

            case "DefineComponentInterface":
            {
                if (operation.ComponentId is not { Length: > 0 } interfaceComponentId)
                {
                    return Fail("The operation is missing the component whose interface it defines.", out error);
                }

                if (operation.Interface is not { } componentInterface)
                {
                    return Fail("The operation carries no interface.", out error);
                }

                if (!target.TryDefineComponentInterface(interfaceComponentId, componentInterface, out error))
                {
                    return false;
                }

                entityId = interfaceComponentId;
                // The before text is taken from the operation's InterfaceBefore rather than read
                // from the project; without one it is empty.
                before = operation.InterfaceBefore ?? string.Empty;
                after = DescribeInterface(componentInterface);
                return true;
            }

            case "ConfigureComponentCommands":
            {
                if (operation.ScreenId is not { Length: > 0 } commandScreenId
                    || operation.NodeId is not { Length: > 0 } commandNodeId)
                {
                    return Fail("The operation is missing the screen or the instance.", out error);
                }

                // A list of mappings wins; a single named command is the short form.
                IReadOnlyList<ComponentCommandConfiguration> mappings;
                if (operation.CommandMappings is { Count: > 0 } listedMappings)
                {
                    mappings = listedMappings;
                }
                else if (operation.CommandName is { Length: > 0 } commandName)
                {
                    // The short form wraps a single command name and its CommandMapping into a
                    // one-item list. A null mapping is passed on as is and shown as "unmapped"
                    // below.
                    mappings = [new ComponentCommandConfiguration(commandName, operation.CommandMapping)];
                }
                else
                {
                    mappings = Array.Empty<ComponentCommandConfiguration>();
                }

                // An empty list is reached when neither a list nor a command name was given, or
                // when both are absent or empty.
                if (mappings.Count == 0)
                {
                    return Fail("The operation carries no command mapping.", out error);
                }

                // Mappings are applied one at a time in list order. The first failure returns
                // false, after the earlier mappings have already been passed to the target.
                foreach (var commandConfiguration in mappings)
                {
                    if (!target.TrySetInstanceCommandMapping(commandScreenId, commandNodeId, commandConfiguration.Command, commandConfiguration.Mapping, out error))
                    {
                        return false;
                    }
                }

                // error must be assigned here because the compiler cannot prove the loop above
                // ran, even though mappings is known to be non-empty.
                error = string.Empty;
                entityId = commandNodeId;
                before = operation.CommandMappingBefore ?? "unmapped";
                // Each mapping becomes "command → 'mapping id' (action types)", or "command →
                // unmapped" for a null mapping, and the entries are joined with "; ".
                after = string.Join("; ", mappings.Select(configuration => configuration.Mapping is not { } mapping
                    ? $"{configuration.Command} → unmapped"
                    : $"{configuration.Command} → '{mapping.Id}' ({string.Join(", ", mapping.Actions.Select(item => item.ActionType.ToString()))})"));
                return true;
            }

            case "DuplicateComponent":
                // The Component payload supplies only the new id and name for the copy; everything
                // else comes from the source definition named by DefinitionId.
                if (operation.Component is not { } duplicatedComponent)
                {
                    return Fail("The operation carries no component to duplicate.", out error);
                }

                if (operation.DefinitionId is not { Length: > 0 } sourceComponentId)
                {
                    return Fail("The operation is missing the component it duplicates.", out error);
                }

                if (!target.TryDuplicateComponent(sourceComponentId, duplicatedComponent.Id, duplicatedComponent.Name, out error))
                {
                    return false;
                }

                entityId = duplicatedComponent.Id;
                after = $"component '{duplicatedComponent.Name}' ({duplicatedComponent.Id}) copied from '{sourceComponentId}'";
                return true;

            case "AddComponentNode":
                if (operation.ComponentId is not { Length: > 0 } definitionId
                    || operation.NodeKind is not { Length: > 0 } objectKind)
                {
                    return Fail("The operation is missing the component or the node kind.", out error);
                }

                // DefinitionId is optional here and passed as the definition of a nested instance;
                // the after text mentions it only when it is non-empty.
                if (!target.TryAddComponentNode(definitionId, objectKind, operation.DefinitionId, operation.X, operation.Y, out var addedObjectId, out error))
                {
                    return false;
                }

                entityId = addedObjectId;
                after = $"{objectKind} node inside component '{definitionId}'"
                    + (operation.DefinitionId is { Length: > 0 } nestedDefinition ? $" (instance of '{nestedDefinition}')" : string.Empty);
                return true;

            case "SetComponentProperty":
            {
                // One property of a definition root (`nodeId` absent) or of a
                // named object inside it.
                if (operation.ComponentId is not { Length: > 0 } edited
                    || operation.Property is not { Length: > 0 } configured)
                {
                    return Fail("The operation is missing the component or the property.", out error);
                }

                // A null value is written as an empty string, the same rule as for faceplate
                // properties below.
                var value = operation.Value ?? string.Empty;
                var editedDefinition = target.Project.Components.FirstOrDefault(item =>
                    string.Equals(item.Id, edited, StringComparison.Ordinal));
                // The before value is read from the definition before the write. A non-empty
                // NodeId reads that object's property, otherwise the root's; an unknown component
                // gives an empty string.
                before = editedDefinition is not null
                    ? operation.NodeId is { Length: > 0 } presentedObject
                        ? ComponentDefinitionWriter.ReadNode(editedDefinition, presentedObject, configured)
                        : ComponentDefinitionWriter.Read(editedDefinition, configured)
                    : string.Empty;
                if (!target.TrySetComponentProperty(edited, operation.NodeId, configured, value, out error))
                {
                    return false;
                }

                // entityId is the edited object when NodeId has visible text, otherwise the
                // component itself.
                entityId = string.IsNullOrWhiteSpace(operation.NodeId) ? edited : operation.NodeId;
                after = operation.NodeId is { Length: > 0 } changedObject
                    ? $"node '{operation.NodeId}'.{configured} = '{value}' in component '{edited}'"
                    : $"component '{edited}'.{configured} = '{value}'";
                return true;
            }

            case "ArrangeComponentNodes":
                if (operation.ComponentId is not { Length: > 0 } arrangedComponentId)
                {
                    return Fail("The operation is missing the component whose nodes it arranges.", out error);
                }

                // An empty or null geometry list fails here, and a single unusable entry rejects
                // all changes before the target is called.
                if (operation.Geometry is not { Count: > 0 } arrangedComponentGeometry)
                {
                    return Fail("The operation carries no geometry.", out error);
                }

                if (arrangedComponentGeometry.Any(change => !IsUsable(change)))
                {
                    return Fail("The operation carries a node without a finite position or a positive size.", out error);
                }

                if (!target.TryArrangeComponentNodes(arrangedComponentId, arrangedComponentGeometry, out error))
                {
                    return false;
                }

                entityId = arrangedComponentId;
                // The before text only counts the nodes, since their earlier geometry is not read;
                // the after text lists at most the first four changes.
                before = $"{arrangedComponentGeometry.Count} node(s) as they were";
                after = string.Join("; ", arrangedComponentGeometry.Take(4).Select(change => $"{change.NodeId} → ({change.X},{change.Y}) {change.Width}×{change.Height}"));
                return true;

            case "CreateFaceplate":
                // A new faceplate definition, optionally presenting a component.
                if (operation.Faceplate is not { } faceplate)
                {
                    return Fail("The operation is missing its faceplate payload.", out error);
                }

                // PresentsComponentId may be null or empty; the target receives it unchanged, and
                // the after text then says no component is presented yet.
                if (!target.TryAddFaceplate(faceplate, operation.PresentsComponentId, out error))
                {
                    return false;
                }

                entityId = faceplate.Id;
                after = $"faceplate '{faceplate.Name}'"
                    + (operation.PresentsComponentId is { Length: > 0 } presented
                        ? $", presenting component '{presented}'"
                        : ", presenting no component yet");
                return true;

            case "DefineFaceplateInterface":
                if (operation.FaceplateId is not { Length: > 0 } app)
                {
                    return Fail("The operation is missing the faceplate whose interface it defines.", out error);
                }

                if (operation.Interface is not { } faceplateInterface)
                {
                    return Fail("The operation carries no interface.", out error);
                }

                // Mirrors DefineComponentInterface: the same request type and the same
                // DescribeInterface summary, but addressed to a faceplate id.
                if (!target.TryDefineFaceplateInterface(app, faceplateInterface, out error))
                {
                    return false;
                }

                entityId = app;
                before = operation.InterfaceBefore ?? string.Empty;
                after = DescribeInterface(faceplateInterface);
                return true;

            case "AddFaceplateNode":
                if (operation.FaceplateId is not { Length: > 0 } toolFaceplateId
                    || operation.NodeKind is not { Length: > 0 } toolFaceplateKind)
                {
                    return Fail("The operation is missing the faceplate or the object kind.", out error);
                }

                // DefinitionId is optional and forwarded as given, as in AddComponentNode.
                if (!target.TryAddFaceplateNode(toolFaceplateId, toolFaceplateKind, operation.DefinitionId, operation.X, operation.Y, out var faceplateObjectId, out error))
                {
                    return false;
                }

                entityId = faceplateObjectId;
                after = $"{toolFaceplateKind} object on faceplate '{toolFaceplateId}'";
                return true;

            case "SetFaceplateProperty":
                if (operation.FaceplateId is not { Length: > 0 } configuredFaceplateId
                    || operation.Property is not { Length: > 0 } configuredProperty)
                {
                    return Fail("The operation is missing the faceplate or the property.", out error);
                }

                // A null value is written as an empty string.
                var configuredValue = operation.Value ?? string.Empty;
                // The faceplate is found through the project's FindFaceplate; a missing one leaves
                // before empty and lets the target report the failure.
                var configuredDefinition = target.Project.FindFaceplate(configuredFaceplateId);
                before = configuredDefinition is { } configuredFaceplate
                    ? operation.NodeId is { Length: > 0 } configuredNodeId
                        ? ComponentDefinitionWriter.ReadNode(configuredFaceplate, configuredNodeId, configuredProperty)
                        : ComponentDefinitionWriter.Read(configuredFaceplate, configuredProperty)
                    : string.Empty;
                if (!target.TrySetFaceplateProperty(configuredFaceplateId, operation.NodeId, configuredProperty, configuredValue, out error))
                {
                    return false;
                }

                entityId = string.IsNullOrWhiteSpace(operation.NodeId) ? configuredFaceplateId : operation.NodeId;
                after = operation.NodeId is { Length: > 0 }
                    ? $"object '{operation.NodeId}'.{configuredProperty} = '{configuredValue}' on faceplate '{configuredFaceplateId}'"
                    : $"faceplate '{configuredFaceplateId}'.{configuredProperty} = '{configuredValue}'";
                return true;

            case "ArrangeFaceplateNodes":
                if (operation.FaceplateId is not { Length: > 0 } arrangedFaceplateId)
                {
                    return Fail("The operation is missing the faceplate whose objects it arranges.", out error);
                }

                if (operation.Geometry is not { Count: > 0 } arrangedFaceplateGeometry)
                {
                    return Fail("The operation carries no geometry.", out error);
                }

                // Every change is checked with IsUsable before any write, so one non-finite or
                // non-positive entry rejects the whole arrangement.
                if (arrangedFaceplateGeometry.Any(change => !IsUsable(change)))
                {
                    return Fail("The operation carries an object without a finite position or a positive size.", out error);
                }

                if (!target.TryArrangeFaceplateNodes(arrangedFaceplateId, arrangedFaceplateGeometry, out error))
                {
                    return false;
                }

                entityId = arrangedFaceplateId;
                before = $"{arrangedFaceplateGeometry.Count} object(s) as they were";
                after = string.Join("; ", arrangedFaceplateGeometry.Take(4).Select(change => $"{change.NodeId} → ({change.X},{change.Y}) {change.Width}×{change.Height}"));
                return true;

            case "DeleteEntities":
            {
                // Deletions are split by their Type, compared case-insensitively, into process
                // connections, component nodes, faceplate nodes and everything else. Each group is
                // sent to its own target method, in that order.
                if (operation.Deletions is not { Count: > 0 } deletions)
                {
                    return Fail("The operation has nothing to delete.", out error);
                }

                // The edge kind keeps the project's own supported edit path.
                var edgeDeletions = operation.Deletions
                    .Where(item => string.Equals(item.Type, "processConnection", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Process connections are deleted first, in a single call with all of them.
                if (edgeDeletions.Length != 0)
                {
                    if (!target.TryDeleteProcessConnections(edgeDeletions, out error))
                    {
                        return false;
                    }

                    // When every deletion was a connection, the result is reported and the method
                    // returns here. A mixed list goes on to the remaining kinds, and its before
                    // and after text then describes only the later groups.
                    if (operation.Deletions.Count == edgeDeletions.Length)
                    {
                        entityId = edgeDeletions.Length == 1 ? edgeDeletions[0].Id : null;
                        before = string.Join(", ", edgeDeletions.Select(item => $"connection '{item.Id}' exists"));
                        after = string.Join(", ", edgeDeletions.Select(item => $"connection '{item.Id}' deleted"));
                        return true;
                    }
                }

                var remaining = operation.Deletions
                    .Where(item => !string.Equals(item.Type, "processConnection", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (remaining.Length == 0)
                {
                    error = string.Empty;
                    return true;
                }

                // A component-node deletion carries its owning component; grouping
                // by owner keeps one write per component.
                var componentNodeDeletions = remaining
                    .Where(item => string.Equals(item.Type, "componentNode", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Component-node deletions are grouped by ComponentId with ordinal comparison, and
                // a null id becomes the empty key. For example, nodes n1 and n2 in "c1" and n3 in
                // "c2" give two calls: (c1, [n1, n2]) then (c2, [n3]). An empty key fails at that
                // point in the order, after any earlier groups were written.
                foreach (var componentGroup in componentNodeDeletions.GroupBy(item => item.ComponentId ?? string.Empty, StringComparer.Ordinal))
                {
                    if (componentGroup.Key.Length == 0)
                    {
                        return Fail("A component node needs the component definition it belongs to.", out error);
                    }

                    if (!target.TryDeleteComponentNodes(componentGroup.Key, componentGroup.Select(item => item.Id).ToArray(), out error))
                    {
                        return false;
                    }
                }

                // The same rule for faceplate objects: one write per faceplate.
                var faceplateNodeDeletions = remaining
                    .Where(item => string.Equals(item.Type, "faceplateNode", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // The same grouping by FaceplateId; a faceplate object without its faceplate id
                // fails here.
                foreach (var faceplateGroup in faceplateNodeDeletions.GroupBy(item => item.FaceplateId ?? string.Empty, StringComparer.Ordinal))
                {
                    if (faceplateGroup.Key.Length == 0)
                    {
                        return Fail("A faceplate object needs the faceplate it belongs to.", out error);
                    }

                    if (!target.TryDeleteFaceplateNodes(faceplateGroup.Key, faceplateGroup.Select(item => item.Id).ToArray(), out error))
                    {
                        return false;
                    }
                }

                // Assigned here because error must be definitely assigned on the success paths
                // below, and the loops above might not have run.
                error = string.Empty;
                // Every remaining deletion whose type is neither componentNode nor faceplateNode
                // goes to the general screen deletion path, whatever its type.
                var screenNodeDeletions = remaining
                    .Where(item => !string.Equals(item.Type, "componentNode", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.Type, "faceplateNode", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (screenNodeDeletions.Length == 0)
                {
                    // Only component and faceplate nodes were deleted.
                    var componentAndFaceplateDeletions = componentNodeDeletions.Concat(faceplateNodeDeletions).ToArray();
                    // entityId is set only when exactly one component or faceplate node was
                    // deleted.
                    entityId = componentAndFaceplateDeletions.Length == 1 ? componentAndFaceplateDeletions[0].Id : null;
                    before = string.Join(", ", componentAndFaceplateDeletions.Select(item => $"node '{item.Id}' exists"));
                    after = string.Join(", ", componentAndFaceplateDeletions.Select(item => $"node '{item.Id}' deleted"));
                    return true;
                }

                // ReplacementTagId is passed through unchanged with the screen-level deletions;
                // its meaning is left to the target.
                if (!target.TryDeleteEntities(screenNodeDeletions, operation.ReplacementTagId, out error))
                {
                    return false;
                }

                {
                    // The before and after text names each screen-level deletion by its type and
                    // id, e.g. "node 'n4' exists" and then "node 'n4' deleted".
                    var screenDeletedEntities = screenNodeDeletions;
                    entityId = screenDeletedEntities.Length == 1 ? screenDeletedEntities[0].Id : null;
                    before = string.Join(", ", screenDeletedEntities.Select(item => $"{item.Type} '{item.Id}' exists"));
                    after = string.Join(", ", screenDeletedEntities.Select(item => $"{item.Type} '{item.Id}' deleted"));
                }
                return true;
            }

            case "ArrangeNodes":
                if (operation.ScreenId is not { Length: > 0 } arrangedScreenId)
                {
                    return Fail("The operation is missing the screen whose nodes it arranges.", out error);
                }

                // ArrangeNodes runs the same empty-list and IsUsable checks as the component and
                // faceplate arrangements, and adds a duplicate-id check below.
                if (operation.Geometry is not { Count: > 0 } geometry)
                {
                    return Fail("The operation carries no geometry.", out error);
                }

                if (geometry.Any(change => !IsUsable(change)))
                {
                    return Fail("The operation carries a node without a finite position or a positive size.", out error);
                }

                // The same node named twice would let the later assignment silently win.
                if (geometry.Select(change => change.NodeId).Distinct(StringComparer.Ordinal).Count() != geometry.Count)
                {
                    return Fail("The operation names the same node more than once.", out error);
                }

                if (!target.TryArrangeNodes(arrangedScreenId, geometry, out error))
                {
                    return false;
                }

                entityId = arrangedScreenId;
                before = $"{geometry.Count} node(s) as they were";
                // Up to four changes are listed, followed by a count of the rest. For example, six
                // changes show four entries and then "; … 2 more".
                after = string.Join("; ", geometry.Take(4).Select(change => $"{change.NodeId} → ({change.X},{change.Y}) {change.Width}×{change.Height}"))
                    + (geometry.Count > 4 ? $"; … {geometry.Count - 4} more" : string.Empty);
                return true;

            case "ConnectProcessPorts":
                if (operation.ScreenId is not { Length: > 0 } connectScreenId)
                {
                    return Fail("The operation is missing the screen the connection belongs to.", out error);
                }

                if (operation.ProcessConnection is not { } connection)
                {
                    return Fail("The operation carries no connection.", out error);
                }

                // The connection object is handed to the target whole; its Id, endpoints and route
                // mode are then used only for the returned text.
                if (!target.TryAddProcessConnection(connectScreenId, connection, out error))
                {
                    return false;
                }

                entityId = connection.Id;
                after = $"{connection.From} → {connection.To} ({connection.RouteMode})";
                return true;

            case "SetNodeProperty":
            case "CreateBinding":
            {
                // SetNodeProperty and CreateBinding share this block and differ only in the
                // binding branches below. The three ids must all be non-empty.
                if (operation.ScreenId is not { Length: > 0 } screenId
                    || operation.NodeId is not { Length: > 0 } nodeId
                    || operation.Property is not { Length: > 0 } property)
                {
                    return Fail("The operation is missing the screen, node or property.", out error);
                }

                // TagReference takes priority over Value, and both being null gives an empty
                // string, so a binding reads its tag id from TagReference.
                var value = operation.TagReference ?? operation.Value ?? string.Empty;

                // An id that names no scene node but a process connection is
                // written through the connection itself.
                if (ResolveNode(target, screenId, nodeId) is null
                    && target.Screens.FirstOrDefault(screen => string.Equals(screen.Id, screenId, StringComparison.Ordinal))
                        ?.Connections.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal)) is { } processConnection)
                {
                    // before and after are both read from the same processConnection object, the
                    // second time after the write.
                    before = ProcessConnectionWriter.Read(processConnection, property);
                    if (!target.TrySetProcessConnectionProperty(screenId, nodeId, property, value, out error))
                    {
                        return false;
                    }

                    entityId = nodeId;
                    after = ProcessConnectionWriter.Read(processConnection, property);
                    return true;
                }

                // A component instance is parameterized: a binding points a
                // parameter at a tag, a set gives it its own value.
                if (ResolveNode(target, screenId, nodeId) is ComponentInstanceNode)
                {
                    // The before value is the parameter's binding if one exists, otherwise its
                    // override, otherwise null.
                    before = ReadComponentParameter(target, screenId, nodeId, property);
                    // CreateBinding points the parameter at the tag named by value, and
                    // SetNodeProperty gives it value as its own setting.
                    if (operation.Kind == "CreateBinding"
                            ? !target.TryBindComponentParameter(screenId, nodeId, property, value, out error)
                            : !target.TrySetComponentParameter(screenId, nodeId, property, value, out error))
                    {
                        return false;
                    }

                    entityId = nodeId;
                    after = $"{property} = {value}";
                    return true;
                }

                // A bindable property of a resolved node gets a property binding;
                // a boolean source tag makes it a binary binding.
                if (operation.Kind == "CreateBinding")
                {
                    var boundNode = ResolveNode(target, screenId, nodeId);
                    // A binding is built only for a resolved node and a property that the catalog
                    // does not treat as a tag reference. Otherwise this branch is skipped and the
                    // plain property write below is used.
                    if (boundNode is not null
                        && !NodePropertyCatalog.IsTagReference(property))
                    {
                        // The property name is first mapped to its CLR name, then asked for a
                        // dynamic binding target. An empty or null key means the property cannot
                        // take a binding, and the code falls through to the plain write.
                        var createKey = NodePropertyCatalog.DynamicBindingTarget(
                            ResolvePropertyName(boundNode, property),
                            [boundNode]);
                        if (createKey is { Length: > 0 })
                        {
                            // The source tag is found by ordinal id match on value. An unknown tag
                            // or a non-boolean type gives a Direct binding; only a boolean tag
                            // gives BooleanMap.
                            var createSourceTag = target.Project.Tags.FirstOrDefault(tag => string.Equals(tag.Id, value, StringComparison.Ordinal));
                            var createSourceIsBool = createSourceTag?.DataType == TagDataType.Boolean;
                            var createBinding = new PropertyBindingDefinition
                            {
                                TargetProperty = createKey,
                                SourceTagId = value,
                                Mode = createSourceIsBool
                                    ? PropertyBindingMode.BooleanMap
                                    : PropertyBindingMode.Direct
                            };
                            // For a boolean source, true and false map to the strings "true" and
                            // "false", and "false" is also used as the fallback.
                            if (createSourceIsBool)
                            {
                                createBinding.TrueValue = "true";
                                createBinding.FalseValue = "false";
                                createBinding.FallbackValue = "false";
                            }
                            if (!target.TrySetPropertyBinding(screenId, nodeId, createBinding, out error))
                            {
                                return false;
                            }
                            entityId = nodeId;
                            after = $"binding {property} ({createKey}) = {value} [{createBinding.Mode}]";
                            return true;
                        }
                    }
                }

                // The final fallback for both kinds. CreateBinding reaches it when the node was
                // not resolved, the property is a tag reference, or no binding target was found,
                // and it then writes value as an ordinary property.
                before = ReadProperty(target, screenId, nodeId, property);
                if (!target.TrySetNodeProperty(screenId, nodeId, property, value, out error))
                {
                    return false;
                }

                entityId = nodeId;
                after = $"{property} = {value}";
                return true;
            }

            default:
                // Any Kind not matched above, including misspellings or wrong casing, is rejected
                // with its own name in the message.
                return Fail($"Operation '{operation.Kind}' is not supported by the Alpha toolset.", out error);
        }
    }

    /// <summary>
    /// Maps an applied operation to the presentation kind the diff preview expects.
    /// Kept here so the kind vocabulary stays next to the operation vocabulary.
    /// </summary>
    public static AgentChangeKind KindOf(AgentOperation operation) => operation.Kind switch
    {
        "UpdateTag" or "CreateAlarm" or "SetNodeProperty" or "CreateBinding" or "ArrangeNodes" => AgentChangeKind.Update,
        "DeleteEntities" => AgentChangeKind.Delete,
        _ => AgentChangeKind.Create
    };

    /// <summary>
    /// Describes every tag field on one line. Scale, offset and both alarm limits are formatted
    /// with the invariant culture, so 1.5 prints as "1.5" on every machine; a missing address or
    /// limit prints "none".
    /// </summary>
    private static string DescribeTag(TagDefinition tag) => $"name='{tag.Name}', unit='{tag.Unit}', type={tag.DataType}, address={tag.Address ?? "none"}, "
        + $"scale={tag.Scale.ToString(CultureInfo.InvariantCulture)}, "
        + $"offset={tag.Offset.ToString(CultureInfo.InvariantCulture)}, writable={tag.Writable}, "
        + $"low={tag.LowAlarm?.ToString(CultureInfo.InvariantCulture) ?? "none"}, high={tag.HighAlarm?.ToString(CultureInfo.InvariantCulture) ?? "none"}";

    /// <summary>
    /// Derives the render metadata's entity type from the operation. Pure, so the
    /// service and whoever calls it agree without sharing state.
    /// </summary>
    public static string EntityTypeOf(AgentOperation operation)
    {
        // Kinds not listed fall to "Entity". A single deletion turns its Type into a label by
        // upper-casing the first character, so "processConnection" becomes "ProcessConnection".
        // Several deletions, or one with an empty Type, give "Entities".
        return operation.Kind switch
        {
            "CreateConnectionDevice" => "Device",
            "CreateDevice" => "Device",
            "CreateTags" => "Tag",
            "UpdateTag" => "Tag",
            "CreateAlarm" => "Tag",
            "CreateScreen" => "Screen",
            "CreateComponent" => "Component",
            "AddNode" => "Node",
            "InstantiateComponent" => "Node",
            "ArrangeNodes" => "ScreenLayout",
            "SetNodeProperty" => "NodeProperty",
            "CreateBinding" => "NodeProperty",
            // A deletion names a kind only when it deletes a single entity.
            "DeleteEntities" => operation.Deletions is { Count: 1 } single && single[0].Type.Length > 0
                ? char.ToUpperInvariant(single[0].Type[0]) + single[0].Type[1..]
                : "Entities",
            _ => "Entity"
        };
    }

    /// <summary>The factual title an applied operation is shown and logged under.</summary>
    public static string TitleOf(AgentOperation operation, string? entityId)
    {
        // Missing payloads do not throw here; the null-conditional reads print as empty text, e.g.
        // "Create device ''". Kinds not listed use the Kind string itself as the title.
        return operation.Kind switch
        {
            "CreateConnectionDevice" => $"Create device '{operation.Device?.Name}' with its channel",
            "CreateDevice" => $"Create device '{operation.Device?.Name}'",
            "CreateTags" => $"Create {operation.Tags?.Count ?? 0} tag(s)",
            "UpdateTag" => $"Update tag '{operation.TagId}'",
            "CreateAlarm" => $"Set alarm limits on '{operation.TagId}'",
            "CreateScreen" => $"Create screen '{operation.Screen?.Name}'",
            "CreateComponent" => $"Create component '{operation.Component?.Name}'",
            "AddNode" => $"Add {operation.NodeKind} node to '{operation.ScreenId}'",
            "InstantiateComponent" => $"Place component '{operation.DefinitionId}' on '{operation.ScreenId}'",
            "ArrangeNodes" => $"Arrange {operation.Geometry?.Count ?? 0} node(s) on '{operation.ScreenId}'",
            "SetNodeProperty" => $"Set {operation.Property} on '{entityId}'",
            "CreateBinding" => $"Bind {operation.Property} of '{entityId}' to '{operation.TagReference}'",
            _ => operation.Kind
        };
    }

    /// <summary>
    /// Sets error and returns false, so every validation failure above can be written as a single
    /// return statement.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }

    /// <summary>
    /// Rejects non-finite and non-positive geometry, which would destroy a node's
    /// position or make it invisible.
    /// </summary>
    private static bool IsUsable(NodeGeometryChange change)
        => !double.IsNaN(change.X) && !double.IsInfinity(change.X)
            && !double.IsNaN(change.Y) && !double.IsInfinity(change.Y)
            && !double.IsNaN(change.Width) && !double.IsInfinity(change.Width) && change.Width > 0
            && !double.IsNaN(change.Height) && !double.IsInfinity(change.Height) && change.Height > 0;

    /// <summary>Flattens a structured request to a short factual phrase for the decision record.</summary>
    private static string DescribeInterface(ComponentInterfaceRequest request)
    {
        // The parts are collected in a fixed order: parameters, binding slots, context bindings,
        // context commands, ports, then orientation rules. They are joined with "; ", and a
        // request with none of them gives "no change".
        var parts = new List<string>();
        AddMembers(request.Parameters, "parameter");
        AddMembers(request.BindingSlots, "binding slot");
        if (request.ContextBindings is { Count: > 0 } supplies)
        {
            parts.AddRange(supplies.Select(binding => $"show {binding.Member} on {binding.NodeId}.{binding.Property}"));
        }
        if (request.ContextCommands is { Count: > 0 } calls)
        {
            // A context command without an Event is shown with "Click" as its event.
            parts.AddRange(calls.Select(command => $"raise {command.Command} from {command.NodeId}.{command.Event ?? "Click"}"));
        }
        if (request.Ports is { Count: > 0 } plugs)
        {
            // A port counts as removed only when Remove is true; null or false means set. A set
            // port shows its kind and anchor in lower case, defaulting to "process" and
            // "bidirectional".
            parts.AddRange(plugs.Select(port => $"{(port.Remove == true ? "remove" : "set")} port '{port.Id}'"
                + (port.Remove == true ? string.Empty : $" ({port.Kind?.ToLowerInvariant() ?? "process"}, {port.Anchor?.ToLowerInvariant() ?? "bidirectional"})")));
        }
        if (request.OrientationRules is { Count: > 0 } placements)
        {
            // Example: a rule for Parameter Side, Value left, Rotation 90, not removed, reads "set
            // orientation rule Side=left → 90°".
            parts.AddRange(placements.Select(rule => $"{(rule.Remove == true ? "remove" : "set")} orientation rule {rule.Parameter}={rule.Value}"
                + (rule.Remove == true ? string.Empty : $" → {rule.Rotation}°")));
        }
        return parts.Count == 0 ? "no change" : string.Join("; ", parts);

        // Local function that adds entries to the parts list of the enclosing method; a null or
        // empty member list adds nothing.
        void AddMembers(IReadOnlyList<ComponentParameterRequest>? members, string label)
        {
            if (members is not { Count: > 0 })
            {
                return;
            }

            // Example: a parameter Speed with targets a and b gives "set parameter 'Speed' → a,
            // b", while a removal gives "remove parameter 'Speed'" and leaves the targets out.
            parts.AddRange(members.Select(member => $"{(member.Remove == true ? "remove" : "set")} {label} '{member.Name}'"
                + (member.Remove == true || member.Targets is not { Count: > 0 } ? string.Empty : " → " + string.Join(", ", member.Targets))));
        }
    }

    /// <summary>
    /// Finds the first screen with the ordinal id, then the first node in that screen's Nodes with
    /// the ordinal id; an unknown screen or node gives null.
    /// </summary>
    private static SceneNode? ResolveNode(IProjectEditTarget target, string screenId, string nodeId)
    {
        var screen = target.Screens.FirstOrDefault(screen => string.Equals(screen.Id, screenId, StringComparison.Ordinal));
        return screen?.Nodes.FirstOrDefault(node => string.Equals(node.Id, nodeId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps a technical property name (`value`, `text` …) onto its CLR property
    /// name for the binding declaration. An unmapped name passes through.
    /// </summary>
    private static string ResolvePropertyName(SceneNode node, string property)
    {
        // Looks for a catalog descriptor whose Key matches the property, ignoring case, so "Value"
        // and "value" both map to the same PropertyName. A name with no descriptor is returned
        // unchanged.
        return NodePropertyCatalog.Common([node])
            .FirstOrDefault(descriptor => string.Equals(descriptor.Key, property, StringComparison.OrdinalIgnoreCase))?.PropertyName
            ?? property;
    }

    private static string? ReadComponentParameter(IProjectEditTarget target, string screenId, string nodeId, string parameter)
    {
        // Returns null when the id resolves to no node or to a node that is not a component
        // instance.
        if (ResolveNode(target, screenId, nodeId) is not ComponentInstanceNode instance)
        {
            return null;
        }

        // A tag binding for the parameter is returned before any override, so a parameter with
        // both reports its binding.
        if (instance.ParameterBindings.TryGetValue(parameter, out var binding))
        {
            return binding;
        }

        return instance.Overrides.TryGetValue(parameter, out var overridden) ? overridden : null;
    }

    /// <summary>Reads a node's public property by name, ignoring case.</summary>
    private static string? ReadProperty(IProjectEditTarget target, string screenId, string nodeId, string property)
    {
        // Same lookup as ResolveNode: ordinal ids, first match, null when the screen or node is
        // absent.
        var node = target.Screens.FirstOrDefault(screen => string.Equals(screen.Id, screenId, StringComparison.Ordinal))
            ?.Nodes.FirstOrDefault(item => string.Equals(item.Id, nodeId, StringComparison.Ordinal));
        if (node is null)
        {
            return null;
        }

        // Reflection finds a public instance property by name, ignoring case. The result is null
        // when no such property exists or its value is null, otherwise the value's ToString().
        return node.GetType()
            .GetProperty(property, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public)
            ?.GetValue(node)
            ?.ToString();
    }
}
