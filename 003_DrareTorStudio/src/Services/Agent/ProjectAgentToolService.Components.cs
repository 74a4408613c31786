/*
 * Places industrial component instances and maps an instance's named commands to action lists, as
 * two agent tools on a partial class. Each tool reads its request from the JSON arguments and
 * checks it against the session's draft project and the component definition. Any failed check
 * returns a Fail result with a code and a message before Apply is called. Apply receives a factory
 * that turns the request into one AgentOperation. After Apply succeeds, the tool reads the draft
 * again and answers with what is now there, plus the entry taken from Apply's data.
 */
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Instantiation and command wiring for industrial components.
///
/// A component is a semantic host: its fixed internals declare what every
/// instance means, and stay a whole — you place one instance, configure it
/// through its interface, and the platform recognises the result as that
/// component again. Command wiring lives on the instance, beside the slots it
/// is already configured through, because a visualization tool must never
/// patch the control logic behind a device.
/// </summary>
public sealed partial class ProjectAgentToolService
{
    /// <summary>
    /// Checks run in a fixed order: screenId, nodeId and a non-empty commands map, then the screen,
    /// the instance and its definition. Only the first failure is reported.
    /// </summary>
    private ProjectAgentToolResult ConfigureComponentCommands(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<ConfigureComponentCommandsRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.ScreenId))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'screenId' argument is required.");
        }

        if (string.IsNullOrWhiteSpace(request.NodeId))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'nodeId' argument is required.");
        }

        if (request.Commands == null || request.Commands.Count == 0)
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "Give at least one command under 'commands', for example { \"Start\": { \"actionId\": \"action_p101_start\", \"actions\": [ { \"type\": \"Pulse\", \"target\": \"tag_p101_start\", \"durationMs\": 500 } ] } }.");
        }

        var project = ProjectFor(session);
        var screen = project.FindScreen(request.ScreenId);
        if (screen == null)
        {
            return ProjectAgentToolResult.Fail("unknown_screen", $"Screen '{request.ScreenId}' does not exist in this session's draft.");
        }

        // Only component instance nodes count, matched by exact ordinal id. A plain node with the
        // same id still gets the invalid_arguments answer pointing at InstantiateComponent.
        var instance = screen.Nodes.OfType<ComponentInstanceNode>().FirstOrDefault(node => string.Equals(node.Id, request.NodeId, StringComparison.Ordinal));
        if (instance == null)
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                $"Node '{request.NodeId}' is not a component instance on screen '{screen.Id}'. " +
                "InstantiateComponent returns the instanceId to use here.");
        }

        var definition = IndustrialComponentLibrary.Find(project, instance.DefinitionId);
        if (definition == null)
        {
            return ProjectAgentToolResult.Fail("unknown_component", $"Instance '{instance.Id}' references missing component '{instance.DefinitionId}'.");
        }

        // Build the mappings first, so that one malformed action refuses the
        // whole request before anything is written.
        var prepared = new List<(string Name, ComponentCommandMappingDefinition? Mapping)>();
        // The remove flag is checked before actions, so an entry with both "remove": true and
        // actions is treated as a removal. It is recorded as a null mapping.
        foreach (var (commandName, mappingRequest) in request.Commands)
        {
            // Removals skip the writer check below, so unmapping a command that was never mapped
            // is not refused here.
            if (mappingRequest?.Remove == true)
            {
                prepared.Add((commandName, null));
                continue;
            }

            // The pattern also matches when the entry itself is null or has a null actions list,
            // so each of those cases gets this message.
            if (mappingRequest?.Actions is not { Count: > 0 })
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", $"Command '{commandName}' needs at least one action under 'actions', or \"remove\": true to leave it unmapped.");
            }

            // A blank actionId becomes an empty string and any other value is trimmed. A missing
            // name becomes an empty string.
            var mapping = new ComponentCommandMappingDefinition
            {
                Id = string.IsNullOrWhiteSpace(mappingRequest.ActionId) ? string.Empty : mappingRequest.ActionId.Trim(),
                Name = mappingRequest.Name?.Trim() ?? string.Empty
            };

            foreach (var actionRequest in mappingRequest.Actions)
            {
                // The first action that cannot be built ends the whole request, and its error is
                // prefixed with the command name.
                if (!TryBuildAction(actionRequest, out var action, out var actionError))
                {
                    return ProjectAgentToolResult.Fail("invalid_arguments", $"Command '{commandName}': {actionError}");
                }

                mapping.Actions.Add(action!);
            }

            // Try the mapping on a copy of the instance, so a refused write
            // leaves the draft untouched.
            var candidate = new ComponentInstanceNode(instance.Id) { DefinitionId = instance.DefinitionId };
            // The candidate starts from the instance's current mappings every time. Each command
            // is therefore tried against the draft as it stands, not against earlier commands from
            // the same request.
            foreach (var (existingName, existingMapping) in instance.CommandMappings)
            {
                candidate.CommandMappings[existingName] = existingMapping;
            }

            // The writer can refuse a mapping for this instance and command. Its reason is
            // returned as write_refused, and nothing has been applied yet.
            if (!ComponentDefinitionWriter.TrySetCommandMapping(project, candidate, commandName, mapping, out var writeError))
            {
                return ProjectAgentToolResult.Fail("write_refused", writeError);
            }

            // The prepared list keeps request order, so its first item is the first command in the
            // request.
            prepared.Add((commandName, mapping));
        }

        // Each command's mapping as it is now, captured before Apply changes the instance. These
        // texts become CommandMappingBefore and the configured list in the answer.
        var before = prepared.ToDictionary(item => item.Name, item => DescribeMapping(instance, item.Name), StringComparer.Ordinal);

        // The factory cannot hit an empty list here: commands is non-empty, and every entry either
        // returned a failure above or was added to prepared.
        var result = Apply(session, tool, arguments, request, value =>
        {
            // The single-command fields carry only the first prepared item. CommandMappings
            // carries every item, with null meaning unmap.
            var first = prepared[0];
            return new AgentOperation
            {
                Kind = "ConfigureComponentCommands",
                Tool = tool.Name,
                ScreenId = value.ScreenId,
                NodeId = value.NodeId,
                CommandName = first.Name,
                CommandMapping = first.Mapping,
                CommandMappingBefore = before[first.Name],
                CommandMappings = prepared
                    .Select(item => new ComponentCommandConfiguration(item.Name, item.Mapping))
                    .ToArray()
            };
        });
        // A failed Apply is handed back as it is, so its code and message reach the caller.
        if (!result.Success)
        {
            return result;
        }

        // Re-read through the writer, so the answer is exactly what the change
        // set will apply — ids trimmed, actions normalised — and what the next
        // session will find.
        var commands = ComponentDefinitionWriter.ReadCommandMappings(project, instance);

        // mapped and commandsWithoutActions are counted from the re-read list, not from the
        // request. They cover every command the writer reports for the instance, including ones
        // this request did not mention.
        return ProjectAgentToolResult.Ok(new
        {
            screenId = screen.Id,
            nodeId = instance.Id,
            componentId = definition.Id,
            view = "draft",
            configured = before.Select(item => new { name = item.Key, mapping = item.Value }).ToArray(),
            commands,
            mapped = commands.Count(command => command.Mapped),
            commandsWithoutActions = commands.Where(command => !command.Mapped).Select(command => command.Name).ToArray(),
            entry = result.Data!.Value.GetProperty("entry"),
            authorization = "Recorded in the draft. A mapped command runs its actions through the platform's own command service — authorization, write-ahead audit and confirmation included — and an unmapped command is visible and does nothing. The component definition is untouched: what Start reaches is this instance's decision.",
            referenceForNextTool = new[]
            {
                "GetScreen { screenId } to read every command back with its mapping.",
                "RenderComponentPreview { componentId } or RenderScreenPreview { screenId, view: \"draft\" } to see the controls.",
                "ValidateChangeSet, then SubmitChangeSet."
            }
        });
    }

    /// <summary>
    /// One line for a command's mapping, for the change set's account of what
    /// was before.
    /// </summary>
    private static string DescribeMapping(ComponentInstanceNode instance, string command)
    {
        // A mapping with id "action_p101_start" and a single Pulse action reads "action_p101_start
        // (Pulse)". A command absent from the instance reads "unmapped".
        return instance.CommandMappings.TryGetValue(command, out var mapping)
            ? $"{mapping.Id} ({string.Join(", ", mapping.Actions.Select(action => action.ActionType))})"
            : "unmapped";
    }


    /// <summary>
    /// Places one instance on a screen or inside a component, or places many on a screen in one
    /// operation when 'instances' is given.
    /// </summary>
    private ProjectAgentToolResult InstantiateComponent(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<InstantiateRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.ComponentId))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'componentId' argument is required.");
        }

        // A blank intoComponentId counts as absent. Any other value is trimmed before it is used
        // as the container id.
        var containerId = string.IsNullOrWhiteSpace(request.IntoComponentId) ? null : request.IntoComponentId.Trim();
        // Exactly one owner must be named: a screen or a containing component, not neither and not
        // both.
        if (string.IsNullOrWhiteSpace(request.ScreenId) && containerId == null)
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "The 'screenId' argument is required, or 'intoComponentId' to place the instance inside a component.");
        }

        if (containerId != null && !string.IsNullOrWhiteSpace(request.ScreenId))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "Name either a screenId or an intoComponentId, not both: an instance has one owner.");
        }

        var project = ProjectFor(session);
        var definition = IndustrialComponentLibrary.Find(project, request.ComponentId);
        if (definition == null)
        {
            // The failure lists every known component id in ordinal order, so the caller can pick
            // a valid one.
            var known = string.Join(", ", IndustrialComponentLibrary.ComponentMap(project).Keys.OrderBy(id => id, StringComparer.Ordinal));
            return ProjectAgentToolResult.Fail("unknown_component", $"Component '{request.ComponentId}' does not exist. Call GetComponents; known ids are: {known}.");
        }

        // The default size comes from the library descriptor's recommended size when there is one.
        // Otherwise it falls back to the definition's view box.
        var descriptor = IndustrialComponentLibrary.Describe(definition.Id);
        var defaultWidth = descriptor?.RecommendedWidth ?? definition.ViewBoxWidth;
        var defaultHeight = descriptor?.RecommendedHeight ?? definition.ViewBoxHeight;

        // A null or empty instances list falls through to the single-placement path below.
        if (request.Instances is { Count: > 0 })
        {
            if (containerId != null)
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    "Bulk placement is for screens: use one InstantiateComponent per instance inside a component.");
            }

            // Validate every instance before anything is written, so a typo in
            // the tenth one reverts the whole placement rather than leaving nine.
            for (var index = 0; index < request.Instances.Count; index++)
            {
                // Every placement is checked before anything is written. The zero-based index is
                // passed so the error can name the placement, for example "Instance 3: " for index
                // 2.
                var instance = request.Instances[index];
                var instanceParameters = instance.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal);
                var instanceBindings = instance.Bindings ?? new Dictionary<string, string>(StringComparer.Ordinal);
                if (!TryValidateInstanceInterface(definition, instanceParameters, instanceBindings, index, out var instanceError))
                {
                    return ProjectAgentToolResult.Fail("invalid_arguments", instanceError!);
                }
            }

            // Node ids on the screen before Apply, compared afterwards to find the nodes it
            // created. A missing screen gives an empty set.
            var before = ProjectFor(session).FindScreen(request.ScreenId!)?.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal)
                         ?? new HashSet<string>();
            // Missing X and Y become 0 and a missing size takes the default. Null dictionaries
            // become empty ordinal ones, so every placement has concrete values.
            var bulk = Apply(session, tool, arguments, request, value => new AgentOperation
            {
                Kind = "InstantiateComponents",
                Tool = tool.Name,
                ScreenId = value.ScreenId,
                DefinitionId = definition.Id,
                Context = value.Context,
                Instances = request.Instances.Select(placement => new ComponentPlacement(
                        placement.InstanceId,
                        placement.X ?? 0,
                        placement.Y ?? 0,
                        placement.Width ?? defaultWidth,
                        placement.Height ?? defaultHeight,
                        placement.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal),
                        placement.Bindings ?? new Dictionary<string, string>(StringComparer.Ordinal)))
                    .ToArray()
            });
            if (!bulk.Success)
            {
                return bulk;
            }

            // Apply only adds nodes to the draft, so the new ones are the ids it did not have.
            var screen = ProjectFor(session).FindScreen(request.ScreenId!);
            // New nodes are listed in the screen's node order. If the screen cannot be found after
            // Apply, the list is empty.
            var createdIds = screen?.Nodes.Where(node => !before.Contains(node.Id)).Select(node => node.Id).ToArray()
                             ?? [];
            // Each placement is paired with a created id by position. When there are fewer created
            // ids than placements, the remaining placements get a null nodeId.
            return ProjectAgentToolResult.Ok(new
            {
                screenId = request.ScreenId,
                componentId = definition.Id,
                componentName = definition.Name,
                placed = request.Instances.Count,
                nodeIds = createdIds,
                instances = request.Instances.Select((placement, index) => new
                {
                    nodeId = index < createdIds.Length ? createdIds[index] : null,
                    x = placement.X ?? 0,
                    y = placement.Y ?? 0,
                    width = placement.Width ?? defaultWidth,
                    height = placement.Height ?? defaultHeight,
                    parameters = placement.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal),
                    bindings = placement.Bindings ?? new Dictionary<string, string>(StringComparer.Ordinal)
                }).ToArray(),
                view = "draft",
                entry = bulk.Data!.Value.GetProperty("entry"),
                authorization = $"All {request.Instances.Count} instances were recorded as one operation: either every one of them " +
                                "lands or none does. Each is an ordinary instance of the same definition, so one change to that definition reaches all of them.",
                referenceForNextTool = new[]
                {
                    "ConnectProcessPorts { screenId, from, to } to join their ports with pipes.",
                    "GetScreen { screenId } to read the instances back with their ports and connections."
                },
                ports = definition.Ports.Select(port => new
                {
                    id = port.Id,
                    displayName = port.DisplayName,
                    kind = port.Kind.ToString(),
                    anchor = port.Anchor.ToString(),
                    maxConnections = port.MaxConnections
                }).ToArray()
            });
        }

        // Null parameters or bindings are replaced with empty ordinal maps, so validation and the
        // operation always receive a dictionary.
        var requested = request.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var requestedBindings = request.Bindings ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // A null index means the error carries no "Instance n: " prefix.
        if (!TryValidateInstanceInterface(definition, requested, requestedBindings, null, out var interfaceError))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", interfaceError!);
        }

        var width = request.Width ?? defaultWidth;
        var height = request.Height ?? defaultHeight;

        // Width and height are already defaulted here, but X and Y are passed on as given, which
        // may be null. The answer's bounds report null X and Y as 0.
        var result = Apply(session, tool, arguments, request, value => new AgentOperation
        {
            Kind = "InstantiateComponent",
            Tool = tool.Name,
            ScreenId = value.ScreenId,
            ComponentId = containerId,
            DefinitionId = definition.Id,
            Context = value.Context,
            X = value.X,
            Y = value.Y,
            Width = width,
            Height = height,
            Parameters = requested,
            Bindings = requestedBindings
        });
        if (!result.Success)
        {
            return result;
        }

        // The created node's id is read from the entityId property of the entry that Apply
        // returned.
        var nodeId = result.Data!.Value.GetProperty("entry").GetProperty("entityId").GetString();

        // Answer with the instance as it now is, including what the component
        // decided for it: its ports and the state space it can carry — so the
        // agent can wire it through ConnectProcessPorts and bind it through
        // CreateBinding without asking again.
        var screenAfter = containerId == null
            ? ProjectFor(session).FindScreen(request.ScreenId!)
            : DesignSurface(ProjectFor(session).Components.First(item => string.Equals(item.Id, containerId, StringComparison.Ordinal)));
        // The placed instance is looked up on the owning surface by its new id. If it is not
        // found, every slot reports boundTo null and configured false.
        var instanceOnScreen = screenAfter?.Nodes.OfType<ComponentInstanceNode>()
            .FirstOrDefault(node => string.Equals(node.Id, nodeId, StringComparison.Ordinal));

        // Bounds report the size actually used next to the defaults, so the caller can tell an
        // explicit size from a defaulted one.
        return ProjectAgentToolResult.Ok(new
        {
            screenId = containerId == null ? request.ScreenId : null,
            intoComponentId = containerId,
            componentId = definition.Id,
            definitionName = definition.Name,
            nodeId,
            contentRevision = definition.Revision,
            bounds = new
            {
                x = request.X ?? 0,
                y = request.Y ?? 0,
                width,
                height,
                defaultWidth = defaultWidth,
                defaultHeight = defaultHeight
            },
            // The whole parameter interface, with the value this instance holds
            // or would hold — configure each with a SetNodeProperty whose
            // property is the printed name.
            parameters = definition.Parameters.Select(parameter => new
            {
                name = parameter.Name,
                value = requested.TryGetValue(parameter.Name, out var placed) ? placed : parameter.DefaultValue,
                explicitValue = requested.ContainsKey(parameter.Name),
                bindable = ComponentParameterSemantics.IsBindable(parameter)
            }).ToArray(),
            // The slots, with what each one is wired to. Bind with a
            // CreateBinding whose property is the name.
            bindingSlots = definition.Parameters
                .Where(ComponentParameterSemantics.IsBindable)
                .Select(parameter => new
                {
                    name = parameter.Name,
                    displayName = parameter.DisplayName,
                    boundTo = instanceOnScreen?.ParameterBindings.TryGetValue(parameter.Name, out var boundTo) == true ? boundTo : null,
                    suggested = requested.TryGetValue(parameter.Name, out var suggested) ? suggested : parameter.DefaultValue,
                    configured = instanceOnScreen?.ParameterBindings.ContainsKey(parameter.Name) == true
                }).ToArray(),
            ports = screenAfter == null
                ? Array.Empty<object>()
                : PortsOf(screenAfter, definition, nodeId!),
            supportedStates = (descriptor?.SupportedStates ?? Array.Empty<IndustrialState>()).Select(state => state.ToString()).ToArray(),
            semantics = "The instance is one semantic object: bind a slot by name (CreateBinding property=\"State\"), set a parameter by name (SetNodeProperty property=\"Label\"). Its internal primitives are implementation detail and are never edited separately.",
            entry = result.Data!.Value.GetProperty("entry")
        });
    }

    /// <summary>
    /// Reject what no instance of the component could honour, naming the
    /// parameters and slots that do exist.
    /// </summary>
    private static bool TryValidateInstanceInterface(
        ComponentDefinition definition,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyDictionary<string, string> bindings,
        int? index,
        out string? error)
    {
        // The prefix is one-based: index 0 gives "Instance 1: ".
        var prefix = index == null ? string.Empty : $"Instance {index.Value + 1}: ";
        // Three checks run in order: unknown parameter names, unknown binding names, then bindings
        // on parameters that cannot be bound. Only the first failing check is reported.
        var unknownParameters = parameters.Keys.Where(name => ComponentParameterSemantics.Find(definition, name) == null).ToArray();
        if (unknownParameters.Length > 0)
        {
            error = $"{prefix}component '{definition.Id}' has no parameter(s): {string.Join(", ", unknownParameters)}. " +
                    $"Parameters: {string.Join(", ", definition.Parameters.Select(item => item.Name))}.";
            return false;
        }

        // Binding names are looked up among all parameters, so a name that exists but is not
        // bindable passes this check and is caught by the next one.
        var unknownSlots = bindings.Keys.Where(name => ComponentParameterSemantics.Find(definition, name) == null).ToArray();
        if (unknownSlots.Length > 0)
        {
            error = $"{prefix}component '{definition.Id}' has no slot(s): {string.Join(", ", unknownSlots)}. " +
                    $"Slots: {string.Join(", ", definition.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(item => item.Name))}.";
            return false;
        }

        // For example, binding "Label" fails here when Label is a parameter of the definition but
        // not a bindable one. The message says to set it under 'parameters' instead.
        var boundToComputedField = bindings.Keys.Where(name =>
        {
            var parameter = ComponentParameterSemantics.Find(definition, name);
            return parameter != null && !ComponentParameterSemantics.IsBindable(parameter);
        }).ToArray();
        if (boundToComputedField.Length > 0)
        {
            error = prefix + $"{string.Join(", ", boundToComputedField)} is a configurable parameter, " +
                    "not a binding slot. Set it with a value under 'parameters', or declare it as a slot in the component's interface.";
            return false;
        }

        // The error is set to null on success, since the out parameter must be assigned on every
        // path.
        error = null;
        return true;
    }
}
