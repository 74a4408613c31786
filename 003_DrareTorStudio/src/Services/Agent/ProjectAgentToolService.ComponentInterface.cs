using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The component interface tools and the component preview.
/// </summary>
public sealed partial class ProjectAgentToolService
{
    /// <summary>
    /// Designs what a component exposes. It takes no <c>screenId</c>: the interface is a property of
    /// the class and belongs to no canvas. The definition is validated and written as a whole, so every
    /// instance that uses it changes with it. A member that a faceplate still presents cannot be
    /// removed, and the refusal names those faceplates.
    /// </summary>
    private ProjectAgentToolResult DefineComponentInterface(
        AgentSession session,
        ProjectAgentTool tool,
        JsonElement arguments)
    {
        var request = Read<DefineComponentInterfaceRequest>(arguments);
        var faceplateName = request.FaceplateId?.Trim();
        if (string.IsNullOrWhiteSpace(request.ComponentId) && string.IsNullOrWhiteSpace(faceplateName))
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "The 'componentId' argument is required, or 'faceplateId' when the interface being defined is the operator's form.");
        }

        if (!string.IsNullOrWhiteSpace(request.ComponentId) && !string.IsNullOrWhiteSpace(faceplateName))
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "Name either a componentId or a faceplateId, not both: a component publishes an interface, a " +
                "faceplate presents one.");
        }

        var project = ProjectFor(session);
        if (!string.IsNullOrWhiteSpace(faceplateName))
        {
            return DefineFaceplateInterface(session, tool, request, project);
        }

        var definition = FindComponent(project, request.ComponentId);
        if (definition is null)
        {
            return ProjectAgentToolResult.Fail(
                "unknown_component",
                project.FindFaceplate(request.ComponentId) is not null
                    ? $"'{request.ComponentId}' is a faceplate. Define it with faceplateId and contextBindings."
                    : $"Component '{request.ComponentId}' does not exist. Create it first with CreateComponent.");
        }

        if (IndustrialComponentLibrary.IsBuiltin(definition.Id))
        {
            return ProjectAgentToolResult.Fail(
                "write_refused",
                $"Component '{definition.Id}' is provided by the platform and cannot be edited. DuplicateComponent " +
                "it into this project, then define the interface of the copy.");
        }

        var interfaceRequest = new ComponentInterfaceRequest
        {
            Parameters = request.Parameters,
            BindingSlots = request.BindingSlots,
            Ports = request.Ports,
            OrientationRules = request.OrientationRules,
            Commands = request.Commands,
            CommandEvents = request.CommandEvents
        };
        if (request.Parameters?.Count is not > 0 && request.BindingSlots?.Count is not > 0
            && request.Ports?.Count is not > 0 && request.OrientationRules?.Count is not > 0
            && request.Commands?.Count is not > 0 && request.CommandEvents?.Count is not > 0)
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "Give at least one of 'parameters', 'bindingSlots', 'ports', 'orientationRules', 'commands' or " +
                "'commandEvents'. Removing a member is the same call with \"remove\": true.");
        }

        // A published member a faceplate still presents cannot be removed: the form would render an
        // expression that resolves to nothing. The faceplate has to stop presenting it first.
        var strandedFaceplates = project.Faceplates
            .Where(faceplate => DrareTor.ProjectModel.FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id)
                .Any(component => string.Equals(component.Id, definition.Id, StringComparison.Ordinal)))
            .Select(faceplate =>
            {
                var strandedReferences = DrareTor.ProjectModel.FaceplateContextSemantics.References(faceplate)
                    .Where(reference =>
                        (request.Parameters ?? []).Any(
                            item => item.Remove == true && string.Equals(item.Name?.Trim(), reference.Member, StringComparison.OrdinalIgnoreCase))
                        || (request.BindingSlots ?? []).Any(
                            item => item.Remove == true && string.Equals(item.Name?.Trim(), reference.Member, StringComparison.OrdinalIgnoreCase))
                        || (request.Commands ?? []).Any(
                            item => item.Remove == true && string.Equals(item.Name?.Trim(), reference.Member, StringComparison.OrdinalIgnoreCase)))
                    .Select(reference => $"{reference.NodeId}.{reference.Property} → {reference.Expression}")
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToArray();
                return (faceplate: faceplate.Id, removed: strandedReferences);
            })
            .Where(item => item.removed.Length != 0)
            .ToArray();
        if (strandedFaceplates.Length != 0)
        {
            return ProjectAgentToolResult.Fail(
                "write_refused",
                "These faceplates present the member being removed: " + string.Join("; ", strandedFaceplates
                    .Select(item => $"'{item.faceplate}' ({string.Join(", ", item.removed)})")) +
                ". Remove the reference from the faceplate first (DefineComponentInterface { faceplateId, " +
                "contextBindings } with a different member), or keep the member.");
        }

        var before = DescribeInterfaceOf(definition);
        var (previewed, previewReason) = ComponentDefinitionWriter.PreviewInterface(project, definition, interfaceRequest);
        if (!previewed)
        {
            return ProjectAgentToolResult.Fail("write_refused", previewReason);
        }

        var removed = (request.Parameters ?? [])
            .Where(item => item.Remove == true)
            .Select(item => item.Name?.Trim() ?? string.Empty)
            .Concat((request.BindingSlots ?? []).Where(item => item.Remove == true).Select(item => item.Name?.Trim() ?? string.Empty))
            .Concat((request.Commands ?? []).Where(item => item.Remove == true).Select(item => item.Name?.Trim() ?? string.Empty))
            .Where(name => name.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        IEnumerable<(string screenId, ComponentInstanceNode instance)> instances = removed.Count == 0
            ? []
            : ComponentDefinitionWriter.Instances(project, definition.Id);
        var affected = instances
            .Select(item => new
            {
                screen = item.screenId,
                node = item.instance.Id,
                members = item.instance.Overrides.Keys
                    .Concat(item.instance.ParameterBindings.Keys)
                    .Concat(item.instance.CommandMappings.Keys)
                    .Where(removed.Contains)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray()
            })
            .Where(item => item.members.Length != 0)
            .ToArray();

        var outcome = Apply(session, tool, arguments, request, _ => new AgentOperation
        {
            Kind = "DefineComponentInterface",
            Tool = tool.Name,
            ComponentId = definition.Id,
            Interface = interfaceRequest,
            InterfaceBefore = before
        });
        if (!outcome.Success)
        {
            return outcome;
        }

        return ProjectAgentToolResult.Ok(new
        {
            componentId = definition.Id,
            entry = outcome.Data!.Value.GetProperty("entry"),
            before,
            after = DescribeInterfaceOf(definition),
            instances = ComponentGraph.InstanceCount(project, definition.Id),
            affectedInstances = affected,
            note = "The interface was validated as a whole and written as a whole. Every instance of this " +
                   "component sees the new interface immediately; an instance override or binding that named a " +
                   "member that no longer exists is dropped from that instance and reported under " +
                   "affectedInstances.",
            nextSteps = new[]
            {
                "GetComponent { componentId } to read the interface back.",
                "CreateBinding { screenId, nodeId, property: \"State\", tagId } on an instance to bind a published slot.",
                "ConnectProcessPorts { screenId, from: { nodeId, portId }, to: { nodeId, portId } } to join a published port."
            }
        });
    }

    /// <summary>
    /// The faceplate side of <c>DefineComponentInterface</c>: parameters, binding slots, ports,
    /// commands and command events, plus the context bindings (members resolved from the instance the
    /// form is opened for) and the context commands (context actions that run against it). A faceplate
    /// takes no orientation rules.
    /// </summary>
    private ProjectAgentToolResult DefineFaceplateInterface(
        AgentSession session,
        ProjectAgentTool tool,
        DefineComponentInterfaceRequest request,
        MetaProject project)
    {
        var faceplate = project.FindFaceplate(request.FaceplateId!.Trim());
        if (faceplate is null)
        {
            return ProjectAgentToolResult.Fail(
                "unknown_faceplate",
                $"Faceplate '{request.FaceplateId}' does not exist. Create it first with CreateFaceplate.");
        }

        var bindings = request.ContextBindings ?? [];
        var commands = request.ContextCommands ?? [];
        var interfaceRequest = new ComponentInterfaceRequest
        {
            Parameters = request.Parameters,
            BindingSlots = request.BindingSlots,
            Ports = request.Ports,
            Commands = request.Commands,
            CommandEvents = request.CommandEvents,
            ContextBindings = bindings,
            ContextCommands = commands
        };
        var (previewed, previewReason) = ComponentDefinitionWriter.PreviewFaceplateInterface(project, faceplate, interfaceRequest);
        if (!previewed)
        {
            return ProjectAgentToolResult.Fail("write_refused", previewReason);
        }

        if (request.Parameters?.Count is not > 0 && request.BindingSlots?.Count is not > 0
            && bindings.Count == 0 && commands.Count == 0)
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "Give at least one of 'parameters', 'bindingSlots', 'contextBindings' or 'contextCommands'. A " +
                "context binding is { nodeId, property, member }, a context command is { nodeId, event, command }.");
        }

        var before = DescribeFaceplateInterface(faceplate);
        var outcome = Apply(session, tool, default, request, _ => new AgentOperation
        {
            Kind = "DefineFaceplateInterface",
            Tool = tool.Name,
            FaceplateId = faceplate.Id,
            Interface = interfaceRequest,
            InterfaceBefore = before
        });
        if (!outcome.Success)
        {
            return outcome;
        }

        var components = DrareTor.ProjectModel.FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id);
        return ProjectAgentToolResult.Ok(new
        {
            faceplateId = faceplate.Id,
            entry = outcome.Data!.Value.GetProperty("entry"),
            before,
            after = DescribeFaceplateInterface(faceplate),
            associated = components.Select(component => component.Id).ToArray(),
            componentId = components.Count == 0 ? null : components[0].Id,
            contextBindings = DrareTor.ProjectModel.FaceplateContextSemantics.References(faceplate)
                .Where(reference => !reference.Action.HasValue)
                .Select(reference => new { node = reference.NodeId, property = reference.Property, member = reference.Member })
                .ToArray(),
            contextCommands = DrareTor.ProjectModel.FaceplateContextSemantics.References(faceplate)
                .Where(reference => reference.Action == HmiActionType.InvokeComponentCommand)
                .Select(reference => new
                {
                    node = reference.NodeId,
                    // Only the first segment of the property names the event.
                    @event = reference.Property.Split('.')[0],
                    command = reference.Member
                })
                .ToArray(),
            note = "The faceplate was validated and written as a whole. It carries no tag and no action of its " +
                   "own: each reference is resolved from the instance the form is opened for, so one faceplate " +
                   "serves every instance of the component.",
            nextSteps = new[]
            {
                $"GetFaceplate {{ faceplateId: \"{faceplate.Id}\" }} to read it back.",
                $"RenderFaceplatePreview {{ faceplateId: \"{faceplate.Id}\", contextValues: {{ … }} }} to look at it.",
                components.Count == 0
                    ? "Associate it with a component: SetNodeProperty { componentId, property: \"FaceplateId\", value }."
                    : $"Associate it as the default form: SetNodeProperty {{ componentId: \"{components[0].Id}\", " +
                      $"property: \"FaceplateId\", value: \"{faceplate.Id}\" }}."
            }
        });
    }

    /// <summary>One line stating what a faceplate publishes, for the outcome.</summary>
    private static string DescribeFaceplateInterface(FaceplateDefinition faceplate)
    {
        var presented = DrareTor.ProjectModel.FaceplateContextSemantics.References(faceplate)
            .Select(reference => reference.Action == HmiActionType.InvokeComponentCommand
                ? $"raise {reference.Member} from {reference.NodeId}.{reference.Property.Split('.')[0]}"
                : $"show {reference.Member} on {reference.NodeId}.{reference.Property}")
            .ToArray();
        return presented.Length == 0 ? "empty" : string.Join("; ", presented);
    }

    /// <summary>One line stating what a definition publishes, for the outcome.</summary>
    private static string DescribeInterfaceOf(ComponentDefinition definition)
    {
        var published = new List<string>();
        published.AddRange(definition.Parameters.Select(parameter =>
            $"{parameter.Name} ({parameter.ValueType}) → {string.Join(", ", parameter.Targets)}"));
        published.AddRange(definition.Ports.Select(port => $"port {port.Id} ({port.Kind}, {port.Anchor})"));
        published.AddRange(definition.PortOrientationRules.Select(rule =>
            $"orientation {rule.Parameter}={rule.Value} → {rule.Rotation}°"));
        published.AddRange(definition.Commands.Select(command =>
            $"command {command.Name} ({command.Kind}, {(command.IsRequired ? "required" : "optional")}, " +
            $"confirmation {command.Confirmation})"));
        return published.Count == 0 ? "empty" : string.Join("; ", published);
    }

    /// <summary>Every (node, event) pair that publishes a command, sorted by node and then by event.</summary>
    private static ComponentCommandEventState[] CommandEventsOf(ComponentDefinition definition)
    {
        return definition.Nodes
            .SelectMany(node => node.EventHandlers.SelectMany(handler => handler.Groups
                .SelectMany(group => group.Actions)
                .Where(action => action.ActionType == HmiActionType.InvokeComponentCommand)
                .Select(action => new ComponentCommandEventState(
                    node.Id,
                    node.Kind,
                    handler.EventType.ToString(),
                    ComponentCommandSemantics.ParseForwardTarget(action.Target)?.CommandName ?? action.Target,
                    ComponentCommandSemantics.ParseForwardTarget(action.Target) is not null,
                    action.Id,
                    handler.Enabled && action.Enabled))))
            .OrderBy(state => state.NodeId, StringComparer.Ordinal)
            .ThenBy(state => state.Event, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// An id for a new component that none of the component ids already known to the project takes.
    /// </summary>
    private static string NewComponentId(MetaProject project, string name)
    {
        var taken = IndustrialComponentLibrary.ComponentMap(project).Keys;
        return SceneNodeFactory.NextId(name, taken);
    }
}
