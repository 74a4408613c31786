using System;
using System.Linq;
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent
{
    /// <summary>
    /// The components a project is built from, as a model can design them.
    ///
    /// A component is the unit everything else is made of: a screen places instances of
    /// them, an instance carries their behaviour, and a change to a definition reaches
    /// every instance — which is why one is worth building once, with the right interface,
    /// instead of stamping near-identical copies onto every screen.
    /// </summary>
    public sealed partial class ProjectAgentToolService : IProjectAgentToolService
    {
        /// <summary>The node properties an operation may overwrite.</summary>
        static string[] TargetableProperties(SceneNode node)
        {
            return ViewModels.NodePropertyCatalog.Common([node])
                .Select(descriptor => descriptor.PropertyName)
                .Where(name => node.GetType().GetProperties()
                    .Concat(typeof(SceneNode).GetProperties())
                    .Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                     && property.CanWrite))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>An existing component, everything a model needs to reuse it.</summary>
        ProjectAgentToolResult GetComponent(
            AgentSession session,
            GetComponentRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.ComponentId))
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    "The 'componentId' argument is required.");
            }

            var project = ProjectFor(session);
            var definition = IndustrialComponentLibrary.Find(project, request.ComponentId);
            if (definition is null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_component",
                    $"Component '{request.ComponentId}' does not exist. Call GetComponents for the ids this project has.");
            }

            var builtin = IndustrialComponentLibrary.IsBuiltin(definition.Id);
            var uses = ComponentGraph.Uses(project, definition.Id);
            var parameters = definition.Parameters
                .Where(ComponentParameterSemantics.IsBindable)
                .ToArray();
            return ProjectAgentToolResult.Ok(new
            {
                componentId = definition.Id,
                name = definition.Name,
                description = definition.Description,
                category = definition.Category,
                keywords = definition.Keywords,
                origin = builtin ? "builtin" : "project",
                revision = definition.Revision,
                libraryOrigin = definition.LibraryOrigin.ToString(),
                editable = !builtin,
                viewBoxWidth = definition.ViewBoxWidth,
                viewBoxHeight = definition.ViewBoxHeight,
                resizeMode = definition.ResizeMode.ToString(),
                // The faceplate this component opens in operate mode (empty = none yet).
                faceplateId = definition.FaceplateId,
                // The faceplates this component selects or is associated with, the selected
                // one first, each with the context problems that concern this component.
                faceplates = project.Faceplates
                    .Where(faceplate =>
                        string.Equals(faceplate.Id, definition.FaceplateId, StringComparison.Ordinal)
                        || FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id)
                            .Any(component => string.Equals(
                                component.Id, definition.Id, StringComparison.Ordinal)))
                    .OrderByDescending(faceplate => string.Equals(
                        faceplate.Id, definition.FaceplateId, StringComparison.Ordinal))
                    .ThenBy(faceplate => faceplate.Id, StringComparer.Ordinal)
                    .Select(faceplate => new
                    {
                        faceplateId = faceplate.Id,
                        name = faceplate.Name,
                        selected = string.Equals(
                            faceplate.Id, definition.FaceplateId, StringComparison.Ordinal),
                        openMode = faceplate.OpenMode.ToString(),
                        openedByTriggers = FaceplateContextSemantics.Problems(project, faceplate)
                            .Where(problem =>
                                problem.Component is null
                                || string.Equals(problem.Component.Id, definition.Id, StringComparison.Ordinal))
                            .Select(problem => $"{problem.Reference.NodeId}.{problem.Reference.Property} → {problem.Reference.Expression}")
                            .Distinct(StringComparer.Ordinal)
                            .ToArray()
                    })
                    .ToArray(),
                members = FaceplateContextSemantics.Members(definition).Select(member => new
                {
                    name = member.Name,
                    displayName = member.DisplayName,
                    kind = member.Kind.ToString(),
                    valueType = member.ValueType
                }).ToArray(),
                // The internal contents, so a model can see what it would be reusing.
                nodes = definition.Nodes
                    .OrderBy(node => node.ZIndex).ThenBy(node => node.Id, StringComparer.Ordinal)
                    .Select(node => new
                    {
                        nodeId = node.Id,
                        kind = node.Kind,
                        x = node.X,
                        y = node.Y,
                        width = node.Width,
                        height = node.Height,
                        zIndex = node.ZIndex,
                        visible = node.Visible,
                        componentId = (node as ComponentInstanceNode)?.DefinitionId,
                        // What this node's parameters currently hold.
                        overrides = (node as ComponentInstanceNode)?.Overrides
                            .Select(item => new { name = item.Key, value = item.Value })
                            .ToArray(),
                        parameterBindings = (node as ComponentInstanceNode)?.ParameterBindings
                            .Select(item => new { name = item.Key, expression = item.Value })
                            .ToArray(),
                        // Only the writable properties the property grid lists.
                        targetableProperties = TargetableProperties(node)
                    })
                    .ToArray(),
                // The parameters that are not bindable; the bindable ones are the binding slots.
                parameters = definition.Parameters
                    .Where(parameter => !ComponentParameterSemantics.IsBindable(parameter))
                    .Select(ComponentDefinitionWriter.Describe)
                    .ToArray(),
                // The data-entry surface, in declaration order.
                bindingSlots = parameters.Select(ComponentDefinitionWriter.Describe).ToArray(),
                // Connection points.
                ports = definition.Ports
                    .Select(port => new
                    {
                        portId = port.Id,
                        displayName = port.DisplayName,
                        description = port.Description,
                        kind = port.Kind.ToString(),
                        direction = port.Direction.ToString(),
                        anchor = port.Anchor.ToString(),
                        maxConnections = port.MaxConnections,
                        position = new { x = port.X, y = port.Y },
                        angle = port.Angle,
                    })
                    .ToArray(),
                // Declared direction reactions.
                portOrientationRules = definition.PortOrientationRules
                    .Select(rule => new
                    {
                        parameter = rule.Parameter,
                        value = rule.Value,
                        rotation = rule.Rotation,
                        centerX = rule.CenterX,
                        centerY = rule.CenterY,
                    })
                    .ToArray(),
                commands = definition.Commands
                    .OrderBy(command => command.Name, StringComparer.Ordinal)
                    .Select(command => new
                    {
                        name = command.Name,
                        displayName = string.IsNullOrWhiteSpace(command.DisplayName)
                            ? command.Name : command.DisplayName,
                        description = command.Description,
                        kind = command.Kind.ToString(),
                        isRequired = command.IsRequired,
                        confirmation = command.Confirmation.ToString(),
                        authorizationRole = command.AuthorizationRole,
                        enabledWhileHidden = false,
                        // The state of THIS command in the definition's own event table.
                        eventStates = CommandEventsOf(definition)
                            .Where(item => !item.Forward
                                && string.Equals(item.Command, command.Name, StringComparison.OrdinalIgnoreCase))
                            .Select(item => new
                            {
                                nodeId = item.NodeId,
                                eventName = item.Event,
                                enabled = item.Enabled
                            })
                            .ToArray()
                    })
                    .ToArray(),
                commandEventStates = CommandEventsOf(definition),
                // Internal variables, kept apart from the declared parameters.
                localVariables = definition.LocalVariables.Select(variable => new
                {
                    name = variable.Name,
                    displayName = variable.DisplayName,
                    dataType = variable.DataType.ToString(),
                    initialValue = variable.InitialValue,
                    persistent = variable.Persistent,
                }).ToArray(),
                // The components this one is built from (one level).
                directChildren = ComponentGraph.Direct(project, definition).Select(nested => new
                {
                    componentId = nested.Id,
                    name = nested.Name,
                    origin = IndustrialComponentLibrary.IsBuiltin(nested.Id) ? "builtin" : "project"
                }).ToArray(),
                usageCount = uses.Count,
                usages = uses.Select(use => new
                {
                    ownerType = use.OwnerType,
                    ownerId = use.OwnerId,
                    instanceId = use.InstanceId
                }).ToArray(),
                validationDiagnostics = DrareTor.ProjectModel.ProjectModelValidator.Validate(project)
                    .Where(diagnostic => string.Equals(
                        diagnostic.ObjectId, definition.Id, StringComparison.Ordinal))
                    .Select(StudioProjectCommandService.Map)
                    .ToArray(),
                nextSteps = builtin
                    ? new[]
                    {
                        $"'{definition.Id}' is provided by the platform and cannot be edited. " +
                        $"DuplicateComponent {{ componentId, newComponentId, name }} to get an editable copy."
                    }
                    : new[]
                    {
                        "AddNode { componentId, kind, x, y } to add an internal node; " +
                        "SetNodeProperty { componentId, nodeId, property, value } to configure it.",
                        "DefineComponentInterface { componentId, parameters, bindingSlots, ports, orientationRules } to publish the public interface, in one atomic call.",
                        "AnalyzeScreenLayout { componentId }, ArrangeNodes { componentId, operations } and RenderComponentPreview { componentId } work on this design surface.",
                        "InstantiateComponent { screenId, componentId, parameters, bindings } to place instances; every one of them follows this definition."
                    },
                evidenceBoundary =
                    "A name is a label, never engineering truth: a slot called Current does not mean amps, and a " +
                    "slot called Fault does not create an alarm. Do not infer engineering scaling, units, sensor " +
                    "range, alarm limits or physical meaning from observed register values, from a tag name or from " +
                    "a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or " +
                    "authoritative device documentation provides them; otherwise leave them at their defaults " +
                    "(scale 1, offset 0, no unit, no alarm limits). Signed/unsigned interpretation, byte and word " +
                    "order, boolean inversion and bit mapping are engineering decisions too: use only what was " +
                    "given, never a guess."
            });
        }

        /// <summary>Defines a new component and places it in the draft as an empty design
        /// surface; its contents and public interface come from the follow-up tools.</summary>
        ProjectAgentToolResult CreateComponent(
            AgentSession session,
            ProjectAgentTool tool,
            JsonElement arguments)
        {
            var request = Read<CreateComponentRequest>(arguments);
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", "A component needs a name.");
            }
            if (!Enum.TryParse(request.ResizeMode ?? "Uniform", ignoreCase: true,
                out ComponentResizeMode resizeMode))
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    $"'{request.ResizeMode}' is not a resize mode. Use one of: {string.Join(", ", Enum.GetNames<ComponentResizeMode>())}.");
            }
            var width = request.Width ?? 240;
            var height = request.Height ?? 160;
            if (width <= 0 || height <= 0 || !double.IsFinite(width) || !double.IsFinite(height)
                || width > 32768 || height > 32768)
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    "A component's design surface is a positive number of screen units, at most 32768.");
            }

            var project = ProjectFor(session);
            var id = string.IsNullOrWhiteSpace(request.ComponentId)
                ? NewComponentId(project, request.Name) : request.ComponentId.Trim();
            if (IndustrialComponentLibrary.Find(project, id) is not null)
            {
                return ProjectAgentToolResult.Fail(
                    "write_refused",
                    $"Component '{id}' already exists. Use GetComponent to read it, or choose another componentId.");
            }

            var component = new ComponentDefinition(id, request.Name.Trim(), width, height)
            {
                ResizeMode = resizeMode,
                Category = request.Category?.Trim() ?? string.Empty,
                Description = request.Description?.Trim() ?? string.Empty,
                Keywords = request.Keywords?.Trim() ?? string.Empty,
                FolderId = string.IsNullOrWhiteSpace(request.FolderId) ? null : request.FolderId.Trim()
            };

            var result = Apply(session, tool, arguments, request, _ => new AgentOperation
            {
                Kind = "CreateComponent",
                Tool = tool.Name,
                Component = component
            });
            if (!result.Success) return result;

            return ProjectAgentToolResult.Ok(new
            {
                componentId = component.Id,
                name = component.Name,
                origin = "project",
                revision = component.Revision,
                viewBoxWidth = component.ViewBoxWidth,
                viewBoxHeight = component.ViewBoxHeight,
                resizeMode = component.ResizeMode.ToString(),
                entry = result.Data!.Value.GetProperty("entry"),
                state = "The component exists as an empty design surface in this draft. Add its internals, then publish its interface; instances follow the definition, so it is built once and placed many times.",
                nextSteps = new[]
                {
                    "AddNode { componentId, kind, x, y } for each internal element (Text, Lamp, NumericInput, ComponentInstance for a nested component, …).",
                    "DefineComponentInterface { componentId, parameters, bindingSlots, ports } to publish the public interface.",
                    "InstantiateComponent { screenId, componentId, parameters, bindings } to place it on a screen."
                }
            });
        }

        /// <summary>Adds a copy of a component under a new identity, leaving the original
        /// untouched — for a variant that must drift independently, where a change to the
        /// original should NOT reach the copy.</summary>
        ProjectAgentToolResult DuplicateComponent(
            AgentSession session,
            ProjectAgentTool tool,
            JsonElement arguments)
        {
            var request = Read<DuplicateComponentRequest>(arguments);
            if (string.IsNullOrWhiteSpace(request.ComponentId))
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", "The 'componentId' argument is required.");
            }

            var project = ProjectFor(session);
            var source = IndustrialComponentLibrary.Find(project, request.ComponentId);
            if (source is null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_component",
                    $"Component '{request.ComponentId}' does not exist. Call GetComponents for the ids this project has.");
            }

            var name = string.IsNullOrWhiteSpace(request.Name) ? source.Name + " copy" : request.Name.Trim();
            var id = string.IsNullOrWhiteSpace(request.NewComponentId)
                ? NewComponentId(project, name) : request.NewComponentId.Trim();
            if (IndustrialComponentLibrary.Find(project, id) is not null)
            {
                return ProjectAgentToolResult.Fail(
                    "write_refused",
                    $"Component '{id}' already exists. Choose another newComponentId.");
            }

            // The operation names the source; the copy starts as an empty definition.
            var copy = new ComponentDefinition(id, name, source.ViewBoxWidth, source.ViewBoxHeight);

            var result = Apply(session, tool, arguments, request, _ => new AgentOperation
            {
                Kind = "DuplicateComponent",
                Tool = tool.Name,
                DefinitionId = source.Id,
                Component = copy
            });
            if (!result.Success) return result;

            return ProjectAgentToolResult.Ok(new
            {
                componentId = copy.Id,
                name = copy.Name,
                copiedFrom = source.Id,
                origin = "project",
                entry = result.Data!.Value.GetProperty("entry"),
                state = "A real copy: its own nodes, parameters, ports and orientation rules. Changing it never changes the component it was copied from.",
                nextSteps = new[]
                {
                    $"GetComponent {{ componentId: \"{copy.Id}\" }} to read what was copied.",
                    "DefineComponentInterface to change the copy's public interface."
                }
            });
        }
    }
}
