/*
 * Carries out the agent's faceplate tools: creating a faceplate as a pending draft operation,
 * describing an existing faceplate, and two helpers that build a preview surface and locate
 * component instances. CreateFaceplate checks its arguments, keeps faceplate and component ids
 * distinct, optionally resolves a component for the faceplate to present, then passes an
 * AgentOperation to Apply and builds its reply partly from the data Apply returns. GetFaceplate
 * only reads the session's project. It derives the shared context, references and problems through
 * FaceplateContextSemantics and filters project-wide validation down to the faceplate.
 */
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using System;
using System.Linq;
using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Executes the agent's tools. Writing tools edit the session's project and leave a pending
/// operation to be proposed.
/// </summary>
public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// The new FaceplateDefinition is not added to the project here; it travels inside the
    /// operation produced for Apply, and the reply is built only after Apply succeeds.
    /// </summary>
    private ProjectAgentToolResult CreateFaceplate(
        AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        // The typed request is read from the same arguments that are later handed unchanged to
        // Apply.
        var request = Read<CreateFaceplateRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments", "A faceplate needs a name.");
        }

        // An omitted size falls back to a 320 by 240 design surface.
        var viewBoxWidth = request.Width ?? 320;
        var viewBoxHeight = request.Height ?? 240;
        // Rejects NaN, infinities, zero, negative values and anything above 32768 in either
        // direction, so a width of 0 fails while 32768 is accepted.
        if (!double.IsFinite(viewBoxWidth) || !double.IsFinite(viewBoxHeight)
            || viewBoxWidth <= 0 || viewBoxHeight <= 0
            || viewBoxWidth > 32768 || viewBoxHeight > 32768)
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments",
                "A faceplate's design surface is a positive number of screen units, at most 32768.");
        }

        var project = ProjectFor(session);
        // Without a supplied id, one is derived from the name by NextId, with the keys of the
        // project's component map as the ids already taken. A supplied id is only trimmed, so the
        // duplicate check below still applies to it.
        var faceplateId = string.IsNullOrWhiteSpace(request.FaceplateId)
            ? SceneNodeFactory.NextId(request.Name, IndustrialComponentLibrary.ComponentMap(project).Keys)
            : request.FaceplateId!.Trim();
        // Faceplates and components share one id space, so an id is refused if either lookup finds
        // it.
        if (project.FindFaceplate(faceplateId) != null
            || FindComponent(project, faceplateId) != null)
        {
            return ProjectAgentToolResult.Fail(
                "write_refused",
                $"'{faceplateId}' is already used by a component or a faceplate. Use GetComponent or "
                + "GetFaceplate to read it, or choose another faceplateId.");
        }

        // Stays null when no componentId is given, and the faceplate is then created as an empty
        // form with no interface.
        ComponentDefinition? presented = null;
        if (!string.IsNullOrWhiteSpace(request.ComponentId))
        {
            presented = FindComponent(project, request.ComponentId!);
            if (presented == null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_component",
                    $"Component '{request.ComponentId}' does not exist. Call GetComponents for "
                    + "the ids this project has.");
            }

            // FindComponent can return a faceplate, and a faceplate may not present another
            // faceplate.
            if (presented is FaceplateDefinition)
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    $"'{presented.Id}' is a faceplate. A faceplate presents a component; it does "
                    + "not present another faceplate.");
            }
        }

        // Name, category and description are trimmed, missing category and description become
        // empty strings, and a blank FolderId becomes null rather than an empty string.
        var faceplate = new FaceplateDefinition(
            faceplateId, request.Name.Trim(), viewBoxWidth, viewBoxHeight)
        {
            Category = request.Category?.Trim() ?? string.Empty,
            Description = request.Description?.Trim() ?? string.Empty,
            FolderId = string.IsNullOrWhiteSpace(request.FolderId) ? null : request.FolderId!.Trim()
        };

        // The factory ignores its parameter; the operation carries the built faceplate and, when
        // one was resolved, the presented component's id.
        var applied = Apply(session, tool, arguments, request, _ => new AgentOperation
        {
            Kind = "CreateFaceplate",
            Tool = tool.Name,
            Faceplate = faceplate,
            PresentsComponentId = presented?.Id
        });
        // A failed Apply result is returned unchanged, so a refused write reports nothing about
        // the faceplate.
        if (!applied.Success) return applied;

        // The context arrays list the presented component's member names by kind: Data as values,
        // Command as commands, Parameter as structures. The entry value is read from Apply's data,
        // and JsonElement.GetProperty throws if that data has no "entry" property.
        return ProjectAgentToolResult.Ok(new
        {
            id = faceplate.Id,
            name = faceplate.Name,
            kind = "project",
            revision = faceplate.Revision,
            viewBoxWidth = faceplate.ViewBoxWidth,
            viewBoxHeight = faceplate.ViewBoxHeight,
            openMode = faceplate.OpenMode.ToString(),
            presents = presented is null
                ? null
                : new { id = presented.Id, name = presented.Name },
            context = presented is null ? null : new
            {
                values = FaceplateContextSemantics.Members(presented)
                                                  .Where(member => member.Kind == FaceplateContextMemberKind.Data)
                                                  .Select(member => member.Name).ToArray(),
                commands = FaceplateContextSemantics.Members(presented)
                                                    .Where(member => member.Kind == FaceplateContextMemberKind.Command)
                                                    .Select(member => member.Name).ToArray(),
                structures = FaceplateContextSemantics.Members(presented)
                                                      .Where(member => member.Kind == FaceplateContextMemberKind.Parameter)
                                                      .Select(member => member.Name).ToArray()
            },
            entry = applied.Data!.Value.GetProperty("entry"),
            interfaceNote = presented is null
                ? "The faceplate exists as an empty form in this draft. Associate it with a "
                  + "component (SetNodeProperty { componentId, property: \"FaceplateId\", value }) "
                  + "so it has an interface to present."
                : $"The faceplate presents component '{presented.Id}': it may refer to "
                  + $"{FaceplateContextSemantics.Describe(FaceplateContextSemantics.Members(presented))} and to nothing else.",
            nextSteps = new[]
            {
                "AddNode { faceplateId, kind, x, y } for the title, the readings and the buttons.",
                "DefineComponentInterface { faceplateId, contextBindings: "
                + "[{ nodeId, property, member }] } to show the instance's values.",
                "DefineComponentInterface { faceplateId, contextCommands: "
                + "[{ nodeId, event, command }] } to raise its commands.",
                "ArrangeNodes { faceplateId } and RenderFaceplatePreview { faceplateId } to "
                + "look at the form."
            }
        });
    }

    /// <summary>
    /// Read-only: it reports the faceplate, the context that every associated component shares, and
    /// how its nodes currently use that context.
    /// </summary>
    private ProjectAgentToolResult GetFaceplate(AgentSession session, GetFaceplateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.FaceplateId))
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments", "The 'faceplateId' argument is required.");
        }

        var project = ProjectFor(session);
        var faceplate = project.FindFaceplate(request.FaceplateId!);
        if (faceplate is null)
        {
            return ProjectAgentToolResult.Fail(
                "unknown_faceplate",
                $"Faceplate '{request.FaceplateId}' does not exist. Call GetComponents for the ids this project has.");
        }

        // Members come from the first associated component and are kept only if every associated
        // component has a member of that name. For example, if A has Speed and Start and B has
        // only Speed, the context is just Speed. With no associations the context is empty.
        var components = FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id);
        var members = components.Count == 0
            ? Array.Empty<FaceplateContextMember>()
            : FaceplateContextSemantics.Members(components[0])
                .Where(member => components.All(
                    component => FaceplateContextSemantics.Find(component, member.Name) is not null))
                .ToArray();
        // References are split further down: those with no Action become value references,
        // InvokeComponentCommand ones become command references, and references with any other
        // action appear in neither list.
        var references = FaceplateContextSemantics.References(faceplate);
        // Each problem's Issue maps to a code; any issue other than NoAssociation or
        // MemberNotFound is reported as a missing command.
        var problems = FaceplateContextSemantics.Problems(project, faceplate);

        // Nodes are ordered by ZIndex and then by ordinal Id, so the listing is stable across
        // calls. requestedByComponent is true only when the component's own FaceplateId names this
        // faceplate. Diagnostics come from validating the whole project and keeping those whose
        // ObjectId equals the faceplate id.
        return ProjectAgentToolResult.Ok(new
        {
            id = faceplate.Id,
            name = faceplate.Name,
            description = faceplate.Description,
            category = faceplate.Category,
            revision = faceplate.Revision,
            kind = faceplate.LibraryOrigin.ToString(),
            openMode = faceplate.OpenMode.ToString(),
            viewBoxWidth = faceplate.ViewBoxWidth,
            viewBoxHeight = faceplate.ViewBoxHeight,
            editable = true,
            associatedComponents = components
                .Select(component => new
                {
                    id = component.Id,
                    name = component.Name,
                    requestedByComponent = string.Equals(
                        component.FaceplateId, faceplate.Id, StringComparison.Ordinal)
                })
                .ToArray(),
            context = new
            {
                values = members
                    .Where(member => member.Kind == FaceplateContextMemberKind.Data)
                    .Select(member => new { name = member.Name, displayName = member.DisplayName })
                    .ToArray(),
                commands = members
                    .Where(member => member.Kind == FaceplateContextMemberKind.Command)
                    .Select(member => new { name = member.Name, displayName = member.DisplayName })
                    .ToArray(),
                structures = members
                    .Where(member => member.Kind == FaceplateContextMemberKind.Parameter)
                    .Select(member => new { name = member.Name, displayName = member.DisplayName })
                    .ToArray()
            },
            references = references
                .Where(reference => reference.Action is null)
                .Select(reference => new
                {
                    nodeId = reference.NodeId,
                    property = reference.Property,
                    member = reference.Member,
                    expression = reference.Expression
                })
                .ToArray(),
            commandReferences = references
                .Where(reference => reference.Action == HmiActionType.InvokeComponentCommand)
                .Select(reference => new
                {
                    nodeId = reference.NodeId,
                    eventName = reference.Property.Split('.')[0],
                    command = reference.Member,
                    expression = reference.Expression
                })
                .ToArray(),
            contextProblems = problems
                .Select(problem => new
                {
                    nodeId = problem.Reference.NodeId,
                    property = problem.Reference.Property,
                    expression = problem.Reference.Expression,
                    code = problem.Issue switch
                    {
                        FaceplateContextSemantics.FaceplateContextIssue.NoAssociation
                            => "FACEPLATE_CONTEXT_REQUIRED",
                        FaceplateContextSemantics.FaceplateContextIssue.MemberNotFound
                            => "FACEPLATE_CONTEXT_MEMBER_NOT_FOUND",
                        _ => "FACEPLATE_CONTEXT_COMMAND_NOT_FOUND"
                    },
                    componentId = problem.Component?.Id
                })
                .ToArray(),
            nodes = faceplate.Nodes
                .OrderBy(node => node.ZIndex).ThenBy(node => node.Id, StringComparer.Ordinal)
                .Select(node => new
                {
                    id = node.Id,
                    kind = node.Kind,
                    x = node.X,
                    y = node.Y,
                    width = node.Width,
                    height = node.Height,
                    zIndex = node.ZIndex,
                    visible = node.Visible,
                    definitionId = node is ComponentInstanceNode instance ? instance.DefinitionId : null,
                    primaryBinding = SceneNodeValueBindings.Primary(node),
                    targetableProperties = TargetableProperties(node)
                })
                .ToArray(),
            componentsInstantiating = ComponentsInstantiating(project, faceplate.Id),
            diagnostics = ProjectModelValidator.Validate(project)
                .Where(diagnostic => string.Equals(diagnostic.ObjectId, faceplate.Id, StringComparison.Ordinal))
                .Select(StudioProjectCommandService.Map)
                .ToArray(),
            summary = components.Count == 0
                ? "No component presents this faceplate yet, so it has no interface to refer to."
                : "This form presents " + string.Join(", ", components.Select(component => component.Id)) + "."
        });
    }

    /// <summary>
    /// Sums, over the components this faceplate presents, how many places use each of them,
    /// as counted through <see cref="ComponentGraph"/>.
    /// </summary>
    private static int ComponentsInstantiating(MetaProject project, string faceplateId)
        => FaceplateContextSemantics.AssociatedComponents(project, faceplateId)
            .Sum(component => ComponentGraph.Uses(project, component.Id).Count);

    /// <summary>
    /// Wraps a faceplate in a stand-alone screen of the same size, id "preview_" plus the faceplate
    /// id. The screen holds a single root instance of the faceplate at 0,0 that fills the surface.
    /// </summary>
    private static ScreenDefinition FaceplateSurface(FaceplateDefinition faceplate)
    {
        var surface = new ScreenDefinition(
            "preview_" + faceplate.Id, faceplate.Name,
            faceplate.ViewBoxWidth, faceplate.ViewBoxHeight)
        {
            GridSize = 1,
            BackgroundColor = "transparent"
        };
        // Clearing first guarantees that the root instance is the only node, whatever the
        // constructor put into Nodes.
        surface.Nodes.Clear();
        surface.Nodes.Add(new ComponentInstanceNode("root")
        {
            DefinitionId = faceplate.Id,
            X = 0,
            Y = 0,
            Width = faceplate.ViewBoxWidth,
            Height = faceplate.ViewBoxHeight
        });
        return surface;
    }

    /// <summary>
    /// Finds an instance by id, optionally confined to one screen so the answer does not
    /// depend on picking whichever screen the walk happens to reach first.
    /// </summary>
    private static (ComponentInstanceNode Instance, ScreenDefinition Screen)? FindInstance(
        MetaProject project, string instanceId, string? screenId)
    {
        // A blank screenId searches every screen in project order, and the first match wins.
        // Otherwise only screens with exactly that id are searched, so an unknown screenId yields
        // null.
        var screens = string.IsNullOrWhiteSpace(screenId)
            ? project.Screens
            : project.Screens.Where(screen => string.Equals(screen.Id, screenId, StringComparison.Ordinal)).ToArray();
        foreach (var screen in screens)
        {
            // Only each screen's own Nodes collection is searched, and ids are compared ordinally,
            // so the match is case-sensitive.
            var instance = screen.Nodes.OfType<ComponentInstanceNode>()
                .FirstOrDefault(node => string.Equals(node.Id, instanceId, StringComparison.Ordinal));
            if (instance != null) return (instance, screen);
        }

        return null;
    }
}
