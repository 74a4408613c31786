/*
 * Implements the agent's project-reading tools, layout tools and change-set tools: diagnostics,
 * node kinds and schemas, online tag values, screen layout analysis, geometry arrangement, and the
 * begin, validate, submit, abandon and build steps. The shared state is the session's
 * ActiveChangeSetId. BeginChangeSet sets it, AbandonChangeSet clears it on success, and BuildAsync
 * clears it once the change set is no longer Draft or Submitted. Read tools pick the live or draft
 * project through View or TryResolveView. ArrangeNodes needs an active change set and records its
 * result through Apply. The expected order is BeginChangeSet, then write tools, then
 * ValidateChangeSet, then SubmitChangeSet.
 */
using System.Text.Json;
using System.ComponentModel;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;

namespace DrareTor.Studio.Services.Agent;

public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// The view label comes from View, which looks only at whether the active id is empty. Unlike
    /// TryResolveView, it does not check the change set's owner or state. Each validator diagnostic
    /// is converted with StudioProjectCommandService.Map.
    /// </summary>
    private ProjectAgentToolResult GetDiagnostics(AgentSession session) => ProjectAgentToolResult.Ok(new
    {
        projectId = _commands.ProjectId,
        revisionToken = _commands.RevisionToken,
        view = View(session),
        diagnostics = ProjectModelValidator.Validate(ProjectFor(session)).Select(StudioProjectCommandService.Map)
    });

    /// <summary>
    /// The active id is passed as it is, even when null or empty; which project that yields is
    /// decided by _commands.ProjectFor.
    /// </summary>
    private ProjectModel.MetaProject ProjectFor(AgentSession session) => _commands.ProjectFor(session.ActiveChangeSetId);

    // (surface, surface id, instance, its definition, the component whose interface it must satisfy)
    private static IEnumerable<(string Surface, string SurfaceId, ProjectModel.ComponentInstanceNode Instance, ProjectModel.ComponentDefinition Definition, string ComponentId)> Instances(ProjectModel.MetaProject project)
    {
        // Screens come first, then components, and both are sorted by ordinal id, so the same
        // project always yields the same sequence.
        foreach (ProjectModel.ScreenDefinition screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Only ComponentInstanceNode children are visited, and they are ordered by ordinal id
            // within each surface.
            foreach (ProjectModel.ComponentInstanceNode instance in screen.Nodes.OfType<ProjectModel.ComponentInstanceNode>().OrderBy(item => item.Id, StringComparer.Ordinal))
            {
                ProjectModel.ComponentDefinition definition = ProjectModel.IndustrialComponentLibrary.Find(project, instance.DefinitionId);
                // An instance whose DefinitionId does not resolve is skipped silently, so callers
                // never receive a null definition.
                if (definition is not null)
                {
                    // The last element comes from InterfaceComponentId, so it need not equal the
                    // instance's own DefinitionId.
                    yield return ("screen", screen.Id, instance, definition, InterfaceComponentId(instance, definition));
                }
            }
        }
        // Instances nested inside component definitions are tagged "component", with the owning
        // component's id as the surface id.
        foreach (ProjectModel.ComponentDefinition component in project.Components.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            foreach (ProjectModel.ComponentInstanceNode instance in component.Nodes.OfType<ProjectModel.ComponentInstanceNode>().OrderBy(item => item.Id, StringComparer.Ordinal))
            {
                ProjectModel.ComponentDefinition definition = ProjectModel.IndustrialComponentLibrary.Find(project, instance.DefinitionId);
                if (definition is not null)
                {
                    yield return ("component", component.Id, instance, definition, InterfaceComponentId(instance, definition));
                }
            }
        }
    }

    /// <summary>
    /// Any non-empty id counts as "draft", even when that change set has since been applied or
    /// rejected.
    /// </summary>
    private static string View(AgentSession session) => string.IsNullOrEmpty(session.ActiveChangeSetId) ? "live" : "draft";

    private ProjectAgentToolResult GetSupportedNodeKinds()
    {
        // The list includes kinds with Creatable false, so creatableKindCount can be smaller than
        // kindCount.
        IReadOnlyList<AgentNodeKind> kinds = _metadata.Kinds();
        return ProjectAgentToolResult.Ok(new
        {
            kindCount = kinds.Count,
            creatableKindCount = kinds.Count(kind => kind.Creatable),
            kinds,
            note = "kind values are exactly what AddNode accepts. Kinds with creatable=false are shown by the product but cannot be placed by a tool."
        });
    }

    private ProjectAgentToolResult GetNodeSchema(KindRequest request)
    {
        // A blank kind is refused before the metadata lookup, so GetSchema never sees null or
        // whitespace.
        if (string.IsNullOrWhiteSpace(request.Kind))
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'kind' argument is required.");
        AgentNodeSchema schema = _metadata.GetSchema(request.Kind);
        if (schema is null)
        {
            // The hint lists only creatable kinds, joined with ", ". For example, if there are
            // three kinds and one is not creatable, the message names two.
            string known = string.Join(", ", _metadata.Kinds().Where(kind => kind.Creatable).Select(kind => kind.Kind));
            return ProjectAgentToolResult.Fail("unknown_kind", $"Node kind '{request.Kind}' is not supported. Call GetSupportedNodeKinds; creatable kinds are: {known}.");
        }
        return ProjectAgentToolResult.Ok(schema);
    }

    private async Task<ProjectAgentToolResult> ReadTagsAsync(ReadTagsRequest request, CancellationToken cancellationToken)
    {
        // A null list becomes empty, and blank ids are dropped. At most the first 500 ids are kept
        // in the caller's order, and duplicates are not removed.
        string[] tagIds = (request.TagIds ?? new()).Where(id => !string.IsNullOrWhiteSpace(id)).Take(500).ToArray();
        // With no usable ids, the tool falls back to the first tags of the studio's live project
        // rather than the draft. Limit defaults to 50 and is clamped to 1..200, so a Limit of 0
        // reads one tag and 1000 reads 200.
        if (tagIds.Length == 0)
        {
            ProjectModel.MetaProject project = RequireStudio().Project;
            tagIds = project.Tags.Take(Math.Clamp(request.Limit ?? 50, 1, 200)).Select(tag => tag.Id).ToArray();
        }
        // requestedTagCount and returnedTagCount can differ; ids the snapshot could not serve are
        // reported in missingTagIds.
        AgentOnlineSnapshot snapshot = await _online.ReadAsync(tagIds, cancellationToken);

        return ProjectAgentToolResult.Ok(new
        {
            runtimeState = snapshot.RuntimeState,
            runtimeUrl = snapshot.RuntimeUrl,
            projectId = _commands.ProjectId,
            revisionToken = _commands.RevisionToken,
            requestedTagCount = tagIds.Length,
            returnedTagCount = snapshot.Values.Count,
            missingTagIds = snapshot.MissingTagIds,
            diagnostic = snapshot.Diagnostic,
            values = snapshot.Values.Select(value => new
            {
                value.TagId,
                value.Name,
                value.DataType,
                value.Protocol,
                value.Address,
                value.Value,
                value.DisplayValue,
                value.Quality,
                value.TimestampUtc,
                value.IsForced,
                value.Diagnostic
            })
        });
    }

    private ProjectAgentToolResult AnalyzeScreenLayout(AgentSession session, AnalyzeScreenLayoutRequest request)
    {
        // On failure, TryResolveView has already built the refusal, either for a bad view value or
        // because no readable draft exists.
        if (!TryResolveView(session, request.View, out ProjectModel.MetaProject project, out string view, out string changeSetId, out ProjectAgentToolResult refusal))
            return refusal;
        // A non-null result means the screen, component or faceplate could not be resolved in the
        // chosen project, and that result goes back unchanged.
        ProjectAgentToolResult unresolved = ResolveDesignSurface(project, request.ScreenId, request.ComponentId, request.FaceplateId, view, out ProjectAgentToolService.DesignSurfaceTarget target);
        if (unresolved is not null)
            return unresolved;
        ProjectModel.ScreenDefinition screen = target.Surface;
        string componentId = target.ComponentId;
        string faceplateId = target.FaceplateId;
        // Components and faceplates are analysed through the same ScreenDefinition surface. The
        // definition resolver searches the project chosen by the view, so draft-only components
        // resolve in draft view.
        ScreenLayoutAnalysis analysis = ScreenLayoutAnalyzer.Analyze(screen, null, id => ProjectModel.IndustrialComponentLibrary.Find(project, id));
        // issuesByCode groups issues by ordinal code and takes the severity from the first issue
        // of each group. For example, two codes of one kind listing nodes [a,b] and [b,c] give
        // count 2 and nodeIds [a,b,c]. nextSteps checks faceplate first, then component, then
        // falls back to screen.
        return ProjectAgentToolResult.Ok(new
        {
            screenId = target.ScreenId,
            componentId,
            faceplateId,
            screenName = screen.Name,
            view,
            changeSetId,
            screenWidth = analysis.DesignWidth,
            screenHeight = analysis.DesignHeight,
            nodeCount = analysis.NodeCount,
            controlCount = analysis.ControlCount,
            textCount = analysis.TextCount,
            graphicCount = analysis.GraphicCount,
            issueCount = analysis.Issues.Count,
            errorCount = analysis.ErrorCount,
            warningCount = analysis.WarningCount,
            infoCount = analysis.InfoCount,
            truncated = analysis.Truncated,
            issuesByCode = analysis.Issues.GroupBy(issue => issue.Code, StringComparer.Ordinal)
                .Select(group => new { code = group.Key, severity = group.First().Severity, count = group.Count(), nodeIds = group.SelectMany(issue => issue.NodeIds).Distinct(StringComparer.Ordinal).ToArray() })
                .ToArray(),
            issues = analysis.Issues,
            nodes = analysis.Nodes,
            readOnly = true,
            boundaries = "Layout findings are advice, not model errors: they never fail ValidateChangeSet or BuildProject. Severity Error means the geometry cannot be drawn at all (the model validator reports the same state); Warning means a person would have to fix it; Info is a remark. Thresholds are fixed and documented in LayoutAnalysisOptions, so the same design always produces the same findings.",
            nextSteps = target.IsFaceplate
                ? new[]
                {
                    "ArrangeNodes { faceplateId, operations } to fix the form's geometry with named operations.",
                    "RenderFaceplatePreview { faceplateId } to look at the form itself.",
                    "DefineComponentInterface { faceplateId, contextBindings } to show the instance's interface."
                }
                : componentId is not null
                    ? new[]
                    {
                        "ArrangeNodes { componentId, operations } to fix the internal geometry with named operations.",
                        "RenderComponentPreview { componentId } to look at the component itself.",
                        "DefineComponentInterface to publish what instances may configure."
                    }
                    : new[]
                    {
                        "RenderScreenPreview {screenId, view} to look at the screen itself.",
                        "ArrangeNodes to move, align, distribute or resize the nodes named above; it writes only to the draft.",
                        "AnalyzeScreenLayout again after arranging, then RenderScreenPreview, then ValidateChangeSet."
                    }
        });
    }

    private ProjectAgentToolResult ArrangeNodes(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        // The raw arguments are kept so Apply can record exactly what the caller sent.
        ArrangeNodesRequest request = Read<ArrangeNodesRequest>(arguments);
        List<ArrangeOperationRequest> operations = request.Operations;
        // An empty or missing operation list is refused, and the message lists
        // ScreenLayoutArranger.SupportedOperations.
        if (operations is null || operations.Count == 0)
            return ProjectAgentToolResult.Fail("invalid_arguments", "Give at least one operation. Supported operations: " + string.Join(", ", ScreenLayoutArranger.SupportedOperations) + ".");
        var changeSetId = session.ActiveChangeSetId;
        // Only the presence of an id is checked here; ownership and state are not.
        if (string.IsNullOrWhiteSpace(changeSetId))
            return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before using write tools.");
        ProjectModel.MetaProject draft = _commands.ProjectFor(changeSetId);
        // The surface is always resolved in the draft project, so the plan is computed against
        // draft geometry.
        ProjectAgentToolResult unresolved = ResolveDesignSurface(draft, request.ScreenId, request.ComponentId, request.FaceplateId, "draft", out ProjectAgentToolService.DesignSurfaceTarget target);
        if (unresolved is not null)
            return unresolved;
        // Only built-in components are refused here; screens and faceplates pass this check.
        if (target.IsComponent && ProjectModel.IndustrialComponentLibrary.IsBuiltin(target.ComponentId))
            return ProjectAgentToolResult.Fail("write_refused", "Component '" + target.ComponentId + "' is provided by the platform and cannot be edited. DuplicateComponent it first.");
        ProjectModel.ScreenDefinition screen = target.Surface;
        var componentId = target.ComponentId;
        // If TryArrange refuses, its own code and message are passed to Fail unchanged.
        if (!ScreenLayoutArranger.TryArrange(screen, request.Operations, out ArrangePlan plan, out var refusal, out var refusalCode))
            return ProjectAgentToolResult.Fail(refusalCode, refusal);
        // Only nodes in plan.Changed become geometry changes, each holding the final X, Y, Width
        // and Height.
        NodeGeometryChange[] changes = plan.Changed.Select(node => new NodeGeometryChange(node.NodeId, node.After.X, node.After.Y, node.After.Width, node.After.Height)).ToArray();
        // nodesExamined counts every node in the plan, while nodesChanged counts only the nodes
        // written.
        var analysis = new { nodesExamined = plan.Nodes.Count, nodesChanged = changes.Length, nodesMoved = plan.Nodes.Count(node => node.Moved), nodesResized = plan.Nodes.Count(node => node.Resized), nodesClampedToDesignArea = plan.Nodes.Count(node => node.Clamped), nodesSkipped = plan.Skipped.Count };
        // When no node changes, nothing is recorded and the reply says applied false. This avoids
        // an empty operation in the draft.
        if (changes.Length == 0)
            return ProjectAgentToolResult.Ok(new
            {
                screenId = target.ScreenId,
                componentId,
                faceplateId = target.FaceplateId,
                view = "draft",
                changeSetId,
                applied = false,
                operations = plan.Operations,
                nodes = plan.Nodes,
                skipped = plan.Skipped,
                notes = plan.Notes,
                analysis,
                message = "Every named element is already where the operations asked for it, so nothing was recorded in the draft."
            });
        // target.Kind picks the operation kind: "component" gives ArrangeComponentNodes,
        // "faceplate" gives ArrangeFaceplateNodes, and anything else gives ArrangeNodes for a
        // screen. The ids are read from the lambda's argument, not from target.
        ProjectAgentToolResult recorded = Apply(session, tool, arguments, request, value => target.Kind switch
        {
            "component" => new AgentOperation { Kind = "ArrangeComponentNodes", Tool = tool.Name, ComponentId = value.ComponentId, Geometry = changes },
            "faceplate" => new AgentOperation { Kind = "ArrangeFaceplateNodes", Tool = tool.Name, FaceplateId = value.FaceplateId, Geometry = changes },
            _ => new AgentOperation { Kind = "ArrangeNodes", Tool = tool.Name, ScreenId = value.ScreenId, Geometry = changes }
        });
        // A failed recording is returned as it is, and no success payload is built.
        if (!recorded.Success)
            return recorded;
        // entry is read from the "entry" property of the recorded result's Data, which this code
        // expects to be set on success.
        return ProjectAgentToolResult.Ok(new
        {
            screenId = target.ScreenId,
            componentId,
            faceplateId = target.FaceplateId,
            view = "draft",
            changeSetId,
            applied = true,
            operations = plan.Operations,
            nodes = plan.Nodes,
            skipped = plan.Skipped,
            notes = plan.Notes,
            analysis,
            entry = recorded.Data!.Value.GetProperty("entry"),
            boundaries = "Recorded in the draft as one operation. Nothing changes in the engineer's project until it is applied, and no binding, unit, scale, alarm or role was touched.",
            nextSteps = target.IsFaceplate
                ? new[]
                {
                    "AnalyzeScreenLayout { faceplateId } to see whether the findings are gone.",
                    "RenderFaceplatePreview { faceplateId } to look at the form.",
                    "ValidateChangeSet, then SubmitChangeSet."
                }
                : componentId is not null
                    ? new[]
                    {
                        "AnalyzeScreenLayout { componentId } to see whether the findings are gone.",
                        "RenderComponentPreview { componentId } to look at the component.",
                        "ValidateChangeSet, then SubmitChangeSet."
                    }
                    : new[]
                    {
                        "AnalyzeScreenLayout {screenId, view:\"draft\"} to see whether the findings are gone.",
                        "RenderScreenPreview {screenId, view:\"draft\"} to look at the result.",
                        "ValidateChangeSet, then SubmitChangeSet."
                    }
        });
    }

    /// <summary>
    /// Returns false only with a refusal set. On true, project, view and changeSetId describe what
    /// the caller should read.
    /// </summary>
    private bool TryResolveView(
        AgentSession session,
        string? requested,
        out ProjectModel.MetaProject project,
        out string view,
        out string? changeSetId,
        out ProjectAgentToolResult? refusal)
    {
        // These defaults hold only until a branch below overwrites them.
        project = _commands.Project;
        view = View(session);
        changeSetId = session.ActiveChangeSetId;
        refusal = null;
        // With no view requested, the method falls back silently to live in three cases: there is
        // no active change set, the change set belongs to another session, or its state is neither
        // Draft nor Submitted.
        if (string.IsNullOrWhiteSpace(requested))
        {
            var active = session.ActiveChangeSetId;
            AgentChangeSet? changeSet = !string.IsNullOrEmpty(active) ? _commands.FindChangeSet(active) : null;
            if (changeSet is null ||
                !string.Equals(changeSet.SessionId, session.SessionId, StringComparison.Ordinal) ||
                changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted))
            {
                view = "live";
                changeSetId = null;
                return true;
            }
            view = "draft";
            changeSetId = changeSet.Id;
            project = _commands.ProjectFor(changeSet.Id);
            return true;
        }
        // The value is trimmed and lower-cased, so " Draft " is accepted, but the error message
        // echoes the original text.
        string normalized = requested.Trim().ToLowerInvariant();
        if (normalized is not ("live" or "draft"))
        {
            refusal = ProjectAgentToolResult.Fail("invalid_arguments", "view must be 'live' or 'draft', not '" + requested + "'.");
            return false;
        }
        if (normalized == "live")
        {
            view = "live";
            changeSetId = null;
            return true;
        }
        // An explicit "draft" request refuses instead of falling back. It gives one message when
        // the draft is missing or belongs to another session, and another when the state is wrong.
        var activeDraft = session.ActiveChangeSetId;
        AgentChangeSet? draft = !string.IsNullOrEmpty(activeDraft) ? _commands.FindChangeSet(activeDraft) : null;
        if (draft is null || !string.Equals(draft.SessionId, session.SessionId, StringComparison.Ordinal))
        {
            refusal = ProjectAgentToolResult.Fail("no_draft", "This session has no active draft. Call BeginChangeSet first, or ask for view='live'.");
            return false;
        }
        if (draft.State is not (AgentChangeState.Draft or AgentChangeState.Submitted))
        {
            refusal = ProjectAgentToolResult.Fail("no_draft", $"This session's change set is {draft.State} and no longer describes a draft to read. Call BeginChangeSet to start a new one, or ask for view='live'.");
            return false;
        }
        view = "draft";
        changeSetId = draft.Id;
        project = _commands.ProjectFor(draft.Id);
        return true;
    }
    private ProjectAgentToolResult BeginChangeSet(AgentSession session, BeginChangeSetRequest request)
    {
        // A missing description defaults to "Agent change set".
        AgentChangeSet changeSet = _commands.BeginChangeSet(session.SessionId, request.Description ?? "Agent change set");
        // The new id replaces any earlier active id in the session; the earlier change set is not
        // closed here.
        session.ActiveChangeSetId = changeSet.Id;
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, state = changeSet.State.ToString(), projectId = changeSet.ProjectId, revisionToken = changeSet.RevisionToken, boundary = "The draft is private to this session. Write tools now change only the draft." });
    }

    private ProjectAgentToolResult GetChangeSet(AgentSession session, ChangeSetRequest request)
    {
        // A null from ResolveChangeSet becomes no_change_set; otherwise the change set is returned
        // through the View(AgentChangeSet) overload.
        AgentChangeSet? changeSet = ResolveChangeSet(session, request);
        return changeSet is null ? ProjectAgentToolResult.Fail("no_change_set", "This session has no change set. Call BeginChangeSet first.") : ProjectAgentToolResult.Ok(View(changeSet));
    }

    private async Task<ProjectAgentToolResult> ValidateChangeSetAsync(AgentSession session, ChangeSetRequest request, CancellationToken cancellationToken)
    {
        AgentChangeSet? changeSet = ResolveChangeSet(session, request);
        if (changeSet is null)
            return ProjectAgentToolResult.Fail("no_change_set", "This session has no change set. Call BeginChangeSet first.");
        // Validation is delegated to _commands; the reply copies the report's counts, its
        // PackageBuilt flag and its diagnostics.
        AgentValidationReport report = await _commands.ValidateChangeSetAsync(changeSet.Id, cancellationToken);
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, report.IsValid, report.ErrorCount, report.WarningCount, report.PackageBuilt, Diagnostics = report.Diagnostics });
    }

    private ProjectAgentToolResult SubmitChangeSet(AgentSession session, ChangeSetRequest request)
    {
        AgentChangeSet? changeSet = ResolveChangeSet(session, request);
        if (changeSet is null)
            return ProjectAgentToolResult.Fail("no_change_set", "This session has no change set. Call BeginChangeSet first.");
        // The client name, summary and limitations are written before the submit attempt, so they
        // stay on the change set even when submission fails.
        changeSet.AgentClient = session.ClientName;
        if (!string.IsNullOrEmpty(request.Summary))
            changeSet.SubmissionSummary = request.Summary;
        // Limitations are replaced only when the list is non-empty. Entries are trimmed and blank
        // ones dropped, so an empty list keeps the earlier limitations.
        if (request.Limitations is { Count: > 0 })
            changeSet.Limitations = request.Limitations.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToArray();
        if (!_commands.SubmitChangeSet(changeSet.Id, out string reason))
            return ProjectAgentToolResult.Fail("cannot_submit", reason);
        // The state is read after SubmitChangeSet, so it reflects the transition.
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, state = changeSet.State.ToString(), changeSet.Summary, boundary = "Submitted for human review. An engineer applies or rejects it in Studio; this session cannot apply it." });
    }

    private ProjectAgentToolResult AbandonChangeSet(AgentSession session, ChangeSetRequest request)
    {
        AgentChangeSet? changeSet = ResolveChangeSet(session, request);
        if (changeSet is null)
            return ProjectAgentToolResult.Fail("no_change_set", "This session has no change set.");
        // Abandoning is carried out as a rejection, with the summary or "abandoned by the agent"
        // as its reason.
        if (!_commands.RejectChangeSet(changeSet.Id, request.Summary ?? "abandoned by the agent", out string reason))
            return ProjectAgentToolResult.Fail("abandon_failed", reason);
        // The session's active id is cleared only after a successful rejection.
        session.ActiveChangeSetId = null;
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, state = changeSet.State.ToString() });
    }

    private async Task<ProjectAgentToolResult> BuildAsync(AgentSession session, CancellationToken cancellationToken)
    {
        // The checks run in order: another session's change set is refused, then ApplyFailed or
        // Stale change sets are refused, then other non-draft ids are dropped before building.
        var changeSetId = session.ActiveChangeSetId;
        if (!string.IsNullOrEmpty(changeSetId))
        {
            AgentChangeSet? owned = _commands.FindChangeSet(changeSetId);
            // A change set that cannot be found passes this check; only a known change set owned
            // by another session is refused.
            if (owned is not null && owned.SessionId != session.SessionId)
                return ProjectAgentToolResult.Fail("no_change_set", "The change set belongs to another agent session.");
        }
        AgentChangeSet? active = !string.IsNullOrEmpty(changeSetId) ? _commands.FindChangeSet(changeSetId) : null;
        // For ApplyFailed or Stale change sets, the stored FailureReason is returned when present.
        if (!string.IsNullOrEmpty(changeSetId) && active is not null && active.State is AgentChangeState.ApplyFailed or AgentChangeState.Stale)
            return ProjectAgentToolResult.Fail("review_required", active.FailureReason ?? "This change set failed or belongs to an older project context. Inspect Review before building.");
        if (!string.IsNullOrEmpty(changeSetId))
        {
            AgentChangeSet? candidate = _commands.FindChangeSet(changeSetId);
            // A change set that is missing or not in Draft or Submitted is dropped from the
            // session, and the build continues with no change set id.
            if (candidate is null || candidate.State is not (AgentChangeState.Draft or AgentChangeState.Submitted))
            {
                session.ActiveChangeSetId = null;
                changeSetId = null;
            }
        }
        // changeSetId may be null here, after the clearing above.
        AgentBuildResult result = await _commands.BuildAsync(changeSetId, cancellationToken);
        var data = new { result.Success, result.BuiltDraft, result.PackagePath, result.PackageSha256, result.Diagnostics };
        // A failed build returns build_failed and carries the build diagnostics; a success returns
        // them inside the data.
        return result.Success ? ProjectAgentToolResult.Ok(data) : ProjectAgentToolResult.Fail("build_failed", "The project did not compile.", result.Diagnostics);
    }
}
