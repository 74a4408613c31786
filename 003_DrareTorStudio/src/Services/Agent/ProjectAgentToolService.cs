/*
 * Runs agent tool calls against the project open in Studio. InvokeAsync finds the session and
 * tool, then refuses a mutation when the session's workspace folder or its project context token
 * differs from what Studio has open now. It also refuses any call while the session's active
 * change set belongs to another session, and otherwise hands the call to DispatchAsync, which
 * routes by tool name to a reader or to an Apply-based mutation. Every call is counted on the
 * session and written to the audit with its duration and error category. Successful layout,
 * preview and tag-read calls also set evidence flags on the session's active change set. In this
 * code, GetProjectSummary is where a session gets bound to the open project's context token, which
 * mutations need whenever a token provider is configured.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using DrareTor.Agent.Contracts;
using DrareTor.MetaML;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.ProjectSystem;
using DrareTor.Runtime.Core;
using DrareTor.Studio.ViewModels;
using DrareTor.Studio.Services.Preview;

namespace DrareTor.Studio.Services.Agent;

public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// Source of the open-project state the tools depend on: whether a project is open, its path,
    /// id and revision token, and lookup of change sets by id for the ownership and evidence
    /// checks.
    /// </summary>
    readonly IProjectCommandService _commands;
    readonly Func<StudioViewModel> _studio;
    readonly AgentSessionRegistry _sessions;
    readonly AgentToolAudit _audit;
    readonly NodeMetadataCatalog _metadata;
    readonly IAgentOnlineReader _online;
    readonly IScreenPreviewRenderer _preview;
    /// <summary>
    /// Invoked afresh on every check, so it reflects whatever project is open at that moment; when
    /// it is null, ContextChanged never refuses and BindSessionContext does nothing.
    /// </summary>
    readonly Func<string>? _currentContextToken;
    /// <summary>
    /// When null, WorkspaceMismatch never refuses and WorkspaceMatches always reports true, so
    /// sessions are not held to a folder at all.
    /// </summary>
    readonly Func<string>? _currentWorkspaceRoot;
    /// <summary>
    /// Only surfaced as instanceId in GetProjectSummary; a null provider reports null there.
    /// </summary>
    readonly Func<string>? _instanceId;

    /// <summary>Whether this instance's connection-only contract is current, told as a sentence an operator can act on, or null when it is current.</summary>
    readonly Func<string>? _connectorContractProblem;

    /// <summary>
    /// Built once per service; InvokeAsync resolves names against this list, so a name missing from
    /// it is reported as unknown_tool before DispatchAsync is ever reached.
    /// </summary>
    public IReadOnlyList<ProjectAgentTool> Tools { get; } = AgentToolCatalog.Build();

    public ProjectAgentToolService(
        IProjectCommandService commands,
        Func<StudioViewModel> studio,
        AgentSessionRegistry sessions,
        AgentToolAudit? audit = null,
        NodeMetadataCatalog? metadata = null,
        IAgentOnlineReader? online = null,
        IScreenPreviewRenderer? preview = null,
        Func<string>? currentContextToken = null,
        Func<string>? currentWorkspaceRoot = null,
        Func<string>? instanceId = null,
        Func<string>? connectorContractProblem = null)
    {
        // Only these three dependencies are mandatory; each missing one throws
        // ArgumentNullException at construction rather than failing later on a tool call.
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _studio = studio ?? throw new ArgumentNullException(nameof(studio));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        // Absent services fall back to defaults: the default audit, a metadata catalogue whose
        // palette is always empty, and an online reader built over a source that yields null. The
        // string providers are left null, which switches their checks off.
        _audit = audit ?? AgentToolAudit.Default();
        _metadata = metadata ?? new NodeMetadataCatalog(() => Array.Empty<PaletteItemViewModel>());
        _online = online ?? new StudioAgentOnlineReader(() => null);
        _preview = preview!;
        _currentContextToken = currentContextToken;
        _currentWorkspaceRoot = currentWorkspaceRoot;
        _instanceId = instanceId;
        _connectorContractProblem = connectorContractProblem;
    }

    /// <summary>What a mutation says when Studio has a different project open from the one this session negotiated. Refused, because the caller named the project it wanted to change by its tags and screens and there are not the same ones here now.</summary>
    string? WorkspaceMismatch(AgentSession session)
    {
        // With no provider, or a session that named no folder, there is nothing to compare
        // against, so the mutation is allowed.
        if (_currentWorkspaceRoot is null) return null;
        if (string.IsNullOrWhiteSpace(session.WorkspaceRoot)) return null;
        // The path comparison is left entirely to AgentWorkspacePath.AreSame, so any normalisation
        // of separators or casing happens there, not here.
        if (AgentWorkspacePath.AreSame(_currentWorkspaceRoot(), session.WorkspaceRoot)) return null;

        // The message starts with the same code that InvokeAsync uses as the error category, so a
        // client sees the reason in both places.
        return "PROJECT_WORKSPACE_MISMATCH: this session belongs to a different project folder than the one open in Studio, so nothing may be changed through it. Open this project folder in the client, or read GetProjectSummary to see which project this Studio actually has open.";
    }

    /// <summary>What a mutation says when this session negotiated against a different project from the one open now. Refused, since the ids, tags and screens the caller holds belong to a project that is not here.</summary>
    string? ContextChanged(AgentSession session)
    {
        // Without a token provider, contexts are not tracked and every mutation passes this check.
        if (_currentContextToken is null) return null;

        var current = _currentContextToken();
        // A session that was never bound is always refused; the wording only depends on whether
        // any project is open now, so the client knows whether to open one first.
        if (string.IsNullOrWhiteSpace(session.ContextToken))
        {
            return string.IsNullOrWhiteSpace(current)
                ? "This session has no project context because no project is open. Open a project, read GetProjectSummary, then start a new change set."
                : "This session has no confirmed project context, so nothing may be changed through it. Read GetProjectSummary to bind it to the project that is open now, then start a new change set.";
        }

        // Tokens must match exactly under ordinal comparison, case included; any difference counts
        // as a different project.
        if (string.Equals(current, session.ContextToken, StringComparison.Ordinal))
        {
            return null;
        }

        // A bound session whose project has since closed gets the first wording, and one whose
        // project was replaced by another gets the second.
        return string.IsNullOrWhiteSpace(current)
            ? "The project this session was opened against is no longer open, so nothing may be changed through it. Open a project and read GetProjectSummary, then start a new change set."
            : "The project open in Studio is not the one this session was opened against, so nothing may be changed through it. Read GetProjectSummary for the project that is open now, then start a new change set.";
    }

    /// <summary>Binds a session to the project that is open, for the first read. Any change set the session had open against a different project goes with it, since its paths and revision are against that project.</summary>
    void BindSessionContext(AgentSession session)
    {
        if (_currentContextToken is null) return;

        var current = _currentContextToken();
        // When no project is open, the session keeps its earlier token, so after a project is
        // reopened the next mutation is judged against that old binding until GetProjectSummary
        // runs again.
        if (string.IsNullOrWhiteSpace(current)) return;

        var previous = session.ContextToken;
        // Only a non-empty earlier token that differs drops the change set. For example, ""
        // becoming "A" or "A" staying "A" keeps ActiveChangeSetId, while "A" becoming "B" clears
        // it.
        if (previous is { Length: > 0 } && !string.Equals(previous, current, StringComparison.Ordinal))
        {
            session.ActiveChangeSetId = null;
        }

        session.ContextToken = current;
        // The project id is copied from the command service at bind time and is not refreshed
        // until the next bind.
        session.ProjectId = _commands.ProjectId;
    }

    public async Task<ProjectAgentToolResult> InvokeAsync(
        string sessionId,
        string toolName,
        JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        // An unknown session throws instead of returning a failure result, so such a call is
        // neither counted nor audited.
        var session = _sessions.Find(sessionId) ?? throw new InvalidOperationException($"Agent session '{sessionId}' does not exist.");
        var tool = ProjectAgentToolCatalog.Find(Tools, toolName);
        // An unknown tool is counted and audited with a zero duration before the timer starts.
        if (tool is null)
        {
            session.CountToolCall();
            _audit.Record(new AgentToolCall(session.SessionId, session.ClientName, toolName, DateTimeOffset.UtcNow, 0, false, session.ActiveChangeSetId, "unknown_tool"));
            return ProjectAgentToolResult.Fail("unknown_tool", $"Tool '{toolName}' does not exist.");
        }

        // Started after the session and tool lookups, so the audited duration covers the checks
        // and the dispatch.
        var timer = Stopwatch.StartNew();
        ProjectAgentToolResult result;
        try
        {
            // Only mutations are checked for workspace and context; reads always pass, which is
            // what lets GetProjectSummary rebind a stale session.
            if (tool.IsMutation)
            {
                // The workspace is checked before the context, so a session with both problems is
                // reported as a workspace mismatch.
                if (WorkspaceMismatch(session) is { } wrongWorkspace)
                {
                    // These early returns count and audit the call themselves with a zero
                    // duration. Returning from inside the try skips the shared accounting after
                    // the catch blocks, including RecordEvidence.
                    session.CountToolCall();
                    _audit.Record(new AgentToolCall(session.SessionId, session.ClientName, toolName, DateTimeOffset.UtcNow, 0, false, session.ActiveChangeSetId, "PROJECT_WORKSPACE_MISMATCH"));
                    return ProjectAgentToolResult.Fail("PROJECT_WORKSPACE_MISMATCH", wrongWorkspace);
                }

                if (ContextChanged(session) is { } stale)
                {
                    session.CountToolCall();
                    _audit.Record(new AgentToolCall(session.SessionId, session.ClientName, toolName, DateTimeOffset.UtcNow, 0, false, session.ActiveChangeSetId, "PROJECT_CONTEXT_CHANGED"));
                    return ProjectAgentToolResult.Fail("PROJECT_CONTEXT_CHANGED", stale);
                }
            }

            // The ownership check applies to reads and mutations alike whenever the session holds
            // an active change set id.
            if (session.ActiveChangeSetId is { Length: > 0 } activeChangeSetId)
            {
                var owner = _commands.FindChangeSet(activeChangeSetId);
                // A change set id the command service no longer finds does not block the call;
                // only one found under another session's id does.
                if (owner is not null && owner.SessionId != session.SessionId)
                {
                    result = ProjectAgentToolResult.Fail("change_set_ownership", "The active change set belongs to another agent session.");
                }
                else
                {
                    result = await DispatchAsync(session, tool, arguments, cancellationToken);
                }
            }
            else
            {
                result = await DispatchAsync(session, tool, arguments, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller unchanged, so a cancelled call is neither
            // counted nor audited.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a tool_failure result carrying its message, and is then
            // counted and audited like a normal result.
            result = ProjectAgentToolResult.Fail("tool_failure", ex.Message);
        }

        // ActiveChangeSetId is read after dispatch, so a call that began or abandoned a change set
        // is audited and evidenced with the id as it stands afterwards.
        session.CountToolCall();
        RecordEvidence(session, tool.Name, result);
        _audit.Record(new AgentToolCall(
            session.SessionId,
            session.ClientName,
            tool.Name,
            DateTimeOffset.UtcNow,
            timer.Elapsed.TotalMilliseconds,
            result.Success,
            session.ActiveChangeSetId,
            result.ErrorCategory));
        return result;
    }

    void RecordEvidence(AgentSession session, string toolName, ProjectAgentToolResult result)
    {
        // Failed calls leave no evidence, and neither does a session with no active change set or
        // one whose change set cannot be found.
        if (!result.Success) return;
        if (session.ActiveChangeSetId is not { Length: > 0 } changeSetId) return;

        var changeSet = _commands.FindChangeSet(changeSetId);
        if (changeSet is null) return;

        // The flags are only ever set to true here; nothing in this method clears them.
        if (toolName is "AnalyzeScreenLayout" or "ArrangeNodes") changeSet.Evidence.LayoutAnalysed = true;
        else if (toolName is "RenderScreenPreview" or "RenderComponentPreview" or "RenderFaceplatePreview") changeSet.Evidence.PreviewRendered = true;
        else if (toolName == "ReadTags")
        {
            changeSet.Evidence.RuntimeReadAttempted = true;
            // The |= keeps the flag true once any read has seen a running runtime. A runtimeState
            // of "Running" sets it; "notrunning" does not, because the comparison ignores case;
            // and a missing property or no data leaves the flag as it was.
            changeSet.Evidence.RuntimeWasRunning |= result.Data is { } data && data.TryGetProperty("runtimeState", out var state) && !string.Equals(state.ToString(), "NotRunning", StringComparison.OrdinalIgnoreCase);
        }
    }

    async Task<ProjectAgentToolResult> DispatchAsync(
        AgentSession session,
        ProjectAgentTool tool,
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        // Checked before the name switch, so every tool, including reads and unimplemented names,
        // fails with no_project while nothing is open.
        if (!_commands.IsProjectOpen)
        {
            return ProjectAgentToolResult.Fail("no_project", "No project is open in Studio.");
        }

        // Each arm deserialises its own request type from the arguments, and only the arms that
        // await are asynchronous. CreateConnection defaults to port 502, unit id 1 and a 1000 ms
        // poll interval, and the device it creates shares the same unit id and poll interval.
        // CreateScreen defaults to 1280 by 800. Blank ids are replaced by NewId with a kind
        // prefix.
        return tool.Name switch
        {
            "GetProjectSummary" => GetProjectSummary(session),
            "GetProjectTree" => GetProjectTree(session),
            "SearchProject" => SearchProject(session, Read<SearchRequest>(arguments)),
            "GetConnections" => GetConnections(session),
            "GetDevices" => GetDevices(session),
            "GetTags" => GetTags(session, Read<TagQuery>(arguments)),
            "GetScreen" => GetScreen(session, Read<ScreenRequest>(arguments)),
            "GetComponents" => GetComponents(session),
            "GetComponent" => GetComponent(session, Read<GetComponentRequest>(arguments)),
            "GetDiagnostics" => GetDiagnostics(session),
            "GetSupportedNodeKinds" => GetSupportedNodeKinds(),
            "GetNodeSchema" => GetNodeSchema(Read<KindRequest>(arguments)),
            "AnalyzeScreenLayout" => AnalyzeScreenLayout(session, Read<AnalyzeScreenLayoutRequest>(arguments)),
            "ReadTags" => await ReadTagsAsync(Read<ReadTagsRequest>(arguments), cancellationToken),
            "BeginChangeSet" => BeginChangeSet(session, Read<BeginChangeSetRequest>(arguments)),
            "GetChangeSet" => GetChangeSet(session, Read<ChangeSetRequest>(arguments)),
            "ValidateChangeSet" => await ValidateChangeSetAsync(session, Read<ChangeSetRequest>(arguments), cancellationToken),
            "SubmitChangeSet" => SubmitChangeSet(session, Read<ChangeSetRequest>(arguments)),
            "AbandonChangeSet" => AbandonChangeSet(session, Read<ChangeSetRequest>(arguments)),
            "CreateConnection" => Apply(session, tool, arguments, Read<CreateConnectionRequest>(arguments), request => new AgentOperation
            {
                Kind = "CreateConnectionDevice",
                Tool = tool.Name,
                Connection = new ConnectionDefinition(
                    string.IsNullOrWhiteSpace(request.ConnectionId) ? NewId("channel") : request.ConnectionId!,
                    request.Name ?? request.DeviceName ?? "Channel",
                    ParseProtocol(request.Protocol))
                {
                    Host = request.Host ?? string.Empty,
                    Port = request.Port ?? 502,
                    UnitId = request.UnitId ?? 1,
                    DefaultPollIntervalMs = request.PollIntervalMs ?? 1000,
                },
                Device = new DeviceDefinition(request.DeviceId ?? NewId("device"), request.DeviceName ?? "Device")
                {
                    UnitId = request.UnitId ?? 1,
                    DefaultPollIntervalMs = request.PollIntervalMs ?? 1000,
                },
            }),
            "CreateDevice" => Apply(session, tool, arguments, Read<CreateDeviceRequest>(arguments), request => new AgentOperation
            {
                Kind = "CreateDevice",
                Tool = tool.Name,
                Device = new DeviceDefinition(request.DeviceId ?? NewId("device"), request.DeviceName ?? "Device")
                {
                    ConnectionId = request.ConnectionId ?? string.Empty,
                    Host = request.Host ?? string.Empty,
                    UnitId = request.UnitId ?? 1,
                }
            }),
            "CreateTags" => CreateTags(session, tool, arguments),
            "UpdateTag" => UpdateTag(session, tool, arguments),
            "DeleteEntities" => DeleteEntities(session, tool, arguments),
            "RenderScreenPreview" => await RenderScreenPreviewAsync(session, Read<RenderScreenPreviewRequest>(arguments), cancellationToken),
            "CreateAlarm" => CreateAlarm(session, tool, arguments),
            "CreateScreen" => Apply(session, tool, arguments, Read<CreateScreenRequest>(arguments), request => new AgentOperation
            {
                Kind = "CreateScreen",
                Tool = tool.Name,
                Screen = new ScreenDefinition(
                    string.IsNullOrWhiteSpace(request.ScreenId) ? NewId("screen") : request.ScreenId!,
                    request.Name ?? "Screen",
                    request.Width ?? 1280,
                    request.Height ?? 800)
                {
                    Kind = ParseScreenKind(request.Kind),
                }
            }),
            "AddNode" => AddNode(session, tool, arguments),
            "SetNodeProperty" => SetNodeProperty(session, tool, arguments),
            "CreateBinding" => BindTag(session, tool, arguments),
            "CreateComponent" => CreateComponent(session, tool, arguments),
            "DuplicateComponent" => DuplicateComponent(session, tool, arguments),
            "CreateFaceplate" => CreateFaceplate(session, tool, arguments),
            "GetFaceplate" => GetFaceplate(session, Read<GetFaceplateRequest>(arguments)),
            "DefineComponentInterface" => DefineComponentInterface(session, tool, arguments),
            "ConfigureComponentCommands" => ConfigureComponentCommands(session, tool, arguments),
            "InstantiateComponent" => InstantiateComponent(session, tool, arguments),
            "ConnectProcessPorts" => ConnectProcessPorts(session, tool, arguments),
            "BuildProject" => await BuildAsync(session, cancellationToken),
            "ArrangeNodes" => ArrangeNodes(session, tool, arguments),
            "RenderComponentPreview" => await RenderComponentPreviewAsync(Read<RenderComponentPreviewRequest>(arguments), session, cancellationToken),
            "RenderFaceplatePreview" => await RenderFaceplatePreviewAsync(Read<RenderFaceplatePreviewRequest>(arguments), session, cancellationToken),
            _ => ProjectAgentToolResult.Fail("unknown_tool", $"Tool '{tool.Name}' is not implemented.")
        };
    }

    /// <summary>
    /// Presents a definition as a screen sized to its view box, so tools written for screens can
    /// act on it. Faceplates pass through here too, since FindFaceplate yields a definition of the
    /// same type.
    /// </summary>
    static ScreenDefinition DesignSurface(ComponentDefinition definition)
    {
        var surface = new ScreenDefinition(definition.Id, definition.Name, definition.ViewBoxWidth, definition.ViewBoxHeight)
        {
            // Agent placement and reflow write direct coordinates and must not be rounded before Studio sees them.
            GridSize = 1,
        };
        // A screen fills its own Nodes collection at creation. Adopting the component's node list by
        // assigning Nodes would orphan the screen's collection and lose its change notifications.
        surface.Nodes.Clear();
        // Nodes are added in the definition's order, so any order-dependent layout sees the same
        // sequence as the definition.
        foreach (var node in definition.Nodes)
        {
            surface.Nodes.Add(node);
        }

        return surface;
    }

    /// <summary>Names the one design surface a request means: a screen, or a definition being edited. A node is laid out by what declares it, so a request without one has nothing to act on.</summary>
    static ProjectAgentToolResult? ResolveDesignSurface(
        MetaProject project, string? screenId, string? componentId, string? faceplateId, string view, out DesignSurfaceTarget? target)
    {
        // The target is cleared first so that every failure return leaves it null.
        target = null;

        // Counts the ids that are not blank. For example, screenId "main", componentId "" and
        // faceplateId null give one, so the request is accepted as a screen.
        var named = new[] { screenId, componentId, faceplateId }.Count(id => !string.IsNullOrWhiteSpace(id));
        if (named == 0)
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "Name one design surface: 'screenId', 'componentId' or 'faceplateId'.");
        }

        if (named > 1)
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "Name exactly one of 'screenId', 'componentId' or 'faceplateId': a node belongs to one design surface.");
        }

        // Since exactly one id is named by this point, the order of the branches never changes
        // which surface is chosen.
        if (!string.IsNullOrWhiteSpace(componentId))
        {
            var definition = FindComponent(project, componentId);
            if (definition is null)
            {
                // A faceplate id passed as componentId gets a pointed hint instead of the generic
                // unknown-component message.
                var isFaceplate = project.FindFaceplate(componentId!) is not null;
                return ProjectAgentToolResult.Fail(
                    "unknown_component",
                    isFaceplate
                        ? $"'{componentId}' is a faceplate. Name it with 'faceplateId': a faceplate is the operator's form, a component is what it presents."
                        : $"Component '{componentId}' does not exist in the {(view == "draft" ? "draft" : "project")}. " +
                          "Call GetComponents for the ids this project has.");
            }

            // The kind of target is carried by which id is set: components and faceplates get a
            // surface built by DesignSurface, while a screen target carries the project's own
            // screen.
            target = new DesignSurfaceTarget(DesignSurface(definition), null, definition.Id, null);
            return null;
        }

        if (!string.IsNullOrWhiteSpace(faceplateId))
        {
            var definition = project.FindFaceplate(faceplateId);
            if (definition is null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_faceplate",
                    $"Faceplate '{faceplateId}' does not exist in the {(view == "draft" ? "draft" : "project")}. " +
                    "Call GetFaceplate or GetComponents for the ids this project has.");
            }

            target = new DesignSurfaceTarget(DesignSurface(definition), null, null, definition.Id);
            return null;
        }

        // screenId is the single named id here, so it is known not to be blank.
        var screen = project.FindScreen(screenId);
        if (screen is null)
        {
            return ProjectAgentToolResult.Fail(
                "unknown_screen",
                $"Screen '{screenId}' does not exist in the {(view == "draft" ? "draft" : "project")}. " +
                "Ask GetProjectTree for the screens of this state.");
        }

        target = new DesignSurfaceTarget(screen, screen.Id, null, null);
        return null;
    }

    /// <summary>The component a reference means, whichever catalogue it is in. The project's own first, since those are what an agent authors; the Industrial catalogue's own second. A project's own component that spells a catalogue name is the project's.</summary>
    private static ComponentDefinition? FindComponent(MetaProject project, string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : project.Components.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal))
              ?? IndustrialComponentLibrary.Find(id, project.Style);

    /// <summary>
    /// Validates the kind, resolves the surface in the session's draft project, and refuses
    /// built-in components. It then applies an operation whose Kind follows the target, and reports
    /// the entity id that Apply returned as the new nodeId.
    /// </summary>
    ProjectAgentToolResult AddNode(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<AddNodeRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.Kind))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'kind' argument is required. Call GetSupportedNodeKinds for the list.");
        }

        // A node is created in the draft's definition, so an instance on any screen shows it.
        var resolution = ResolveDesignSurface(ProjectFor(session), request.ScreenId, request.ComponentId, request.FaceplateId, "draft", out var target);
        if (resolution is not null) return resolution;
        // Only component targets are checked against the platform library; faceplates and screens
        // go straight on to Apply.
        if (target is { IsComponent: true } && IndustrialComponentLibrary.IsBuiltin(target.ComponentId))
        {
            return ProjectAgentToolResult.Fail(
                "write_refused",
                $"Component '{target.ComponentId}' is provided by the platform and cannot be edited. DuplicateComponent it first.");
        }

        // Apply receives the same request back as value. The screen arm passes NodeId so the
        // caller can choose the node's id, while the component and faceplate arms pass
        // DefinitionId and no NodeId.
        var created = Apply(session, tool, arguments, request, value =>
        {
            return target!.Kind switch
            {
                "component" => new AgentOperation
                {
                    Kind = "AddComponentNode",
                    Tool = tool.Name,
                    ComponentId = value.ComponentId,
                    NodeKind = value.Kind,
                    DefinitionId = value.DefinitionId,
                    X = value.X,
                    Y = value.Y,
                },
                "faceplate" => new AgentOperation
                {
                    Kind = "AddFaceplateNode",
                    Tool = tool.Name,
                    FaceplateId = value.FaceplateId,
                    NodeKind = value.Kind,
                    DefinitionId = value.DefinitionId,
                    X = value.X,
                    Y = value.Y,
                },
                _ => new AgentOperation
                {
                    Kind = "AddNode",
                    Tool = tool.Name,
                    ScreenId = value.ScreenId,
                    NodeKind = value.Kind,
                    NodeId = value.NodeId,
                    X = value.X,
                    Y = value.Y,
                },
            };
        });
        if (!created.Success)
        {
            return created;
        }

        // Relies on a successful Apply result carrying entry.entityId. If it is missing,
        // GetProperty throws, and InvokeAsync reports that as tool_failure.
        var entity = created.Data!.Value.GetProperty("entry").GetProperty("entityId").GetString();

        // Exactly one of the three surface ids is non-null in the reply, matching the one the
        // request named.
        return ProjectAgentToolResult.Ok(new
        {
            componentId = target!.ComponentId,
            faceplateId = target.FaceplateId,
            screenId = target.ScreenId,
            nodeId = entity,
            kind = request.Kind,
            definitionId = request.DefinitionId,
            view = "draft",
            entry = created.Data!.Value.GetProperty("entry"),
            note = target.IsFaceplate
                ? "The object is part of the faceplate's own design. It is not a copy of the component: show the instance's interface on it with DefineComponentInterface { faceplateId, contextBindings, contextCommands }."
                : target.IsComponent
                    ? "The node is part of the component's own design. It is not a public interface: publish what an instance may configure with DefineComponentInterface."
                    : "The node is on the screen, exactly as if the palette had placed it.",
            nextSteps = target.IsFaceplate
                ? new[]
                {
                    "DefineComponentInterface { faceplateId, contextBindings } to show context.Label, context.State, …",
                    "DefineComponentInterface { faceplateId, contextCommands } to raise context.Start, context.Stop, …",
                    "ArrangeNodes { faceplateId } and RenderFaceplatePreview { faceplateId } to look at the form.",
                }
                : target.IsComponent
                    ? new[]
                    {
                        "SetNodeProperty { componentId, nodeId, property, value } to configure it.",
                        "DefineComponentInterface { componentId, parameters, bindingSlots } to publish what instances may see.",
                        "RenderComponentPreview { componentId } to look at the component.",
                    }
                    : new[]
                    {
                        "SetNodeProperty { screenId, nodeId, property, value } to configure it.",
                        "CreateBinding { screenId, nodeId, property, tagId } to bind a property to a tag.",
                    },
        });
    }

    ProjectAgentToolResult SetNodeProperty(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<SetNodePropertyRequest>(arguments);
        if (string.IsNullOrWhiteSpace(request.Property))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'property' argument is required.");
        }

        var project = ProjectFor(session);
        var resolution = ResolveDesignSurface(project, request.ScreenId, request.ComponentId, request.FaceplateId, "draft", out var target);
        if (resolution is not null) return resolution;

        // A screen keeps the direct route: its nodes are edited where they are.
        if (target!.ScreenId is not null)
        {
            // A node id is required only on screens; on a component or faceplate, a blank node id
            // means a property of the definition itself.
            if (string.IsNullOrWhiteSpace(request.NodeId))
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", "The 'nodeId' argument is required for a screen property.");
            }

            return Apply(session, tool, arguments, request, value => new AgentOperation
            {
                Kind = "SetNodeProperty",
                Tool = tool.Name,
                ScreenId = value.ScreenId,
                NodeId = value.NodeId,
                Property = value.Property,
                Value = value.Value,
            });
        }

        if (target.IsComponent && IndustrialComponentLibrary.IsBuiltin(target.ComponentId))
        {
            return ProjectAgentToolResult.Fail(
                "write_refused",
                $"Component '{target.ComponentId}' is provided by the platform and cannot be edited. DuplicateComponent it first.");
        }

        // The component is edited once, in the definition, rather than copied onto every instance
        // with its bindings: a component's instances follow their definition.
        //
        // A faceplate itself is a definition too, and one form for every instance that presents it,
        // so it is edited through the same writer; only the copy's home differs.
        var definition = target.IsFaceplate ? project.FindFaceplate(target.FaceplateId)! : FindComponent(project, target.ComponentId)!;
        // The property is first tried on a copy with the same id and name. A refusal returns
        // write_refused with the writer's own reason, and Apply is never reached.
        var edited = ComponentDefinitionWriter.Copy(definition, definition.Id, definition.Name);
        // A null value is tried as the empty string. A blank node id selects a definition-level
        // property, and otherwise the named node's property.
        var edit = string.IsNullOrWhiteSpace(request.NodeId)
            ? ComponentDefinitionWriter.TrySetProperty(project, edited, request.Property, request.Value ?? string.Empty, out var failure)
            : ComponentDefinitionWriter.TrySetNodeProperty(project, edited, request.NodeId, request.Property, request.Value ?? string.Empty, out failure);
        if (!edit)
        {
            return ProjectAgentToolResult.Fail("write_refused", failure);
        }

        // The operation kind depends only on IsFaceplate; a component target sends its
        // ComponentId, while FaceplateId stays null.
        var updated = Apply(session, tool, arguments, request, value => new AgentOperation
        {
            Kind = target.IsFaceplate ? "SetFaceplateProperty" : "SetComponentProperty",
            Tool = tool.Name,
            ComponentId = value.ComponentId,
            FaceplateId = value.FaceplateId,
            NodeId = value.NodeId,
            Property = value.Property,
            Value = value.Value,
        });
        if (!updated.Success)
        {
            return updated;
        }

        return ProjectAgentToolResult.Ok(new
        {
            componentId = target.ComponentId,
            faceplateId = target.FaceplateId,
            nodeId = request.NodeId,
            property = request.Property,
            value = request.Value,
            view = "draft",
            entry = updated.Data!.Value.GetProperty("entry"),
            note = string.IsNullOrWhiteSpace(request.NodeId)
                ? target.IsFaceplate
                    ? "The faceplate itself was edited. It is one form for every instance that presents it; nothing was copied."
                    : "The definition itself was edited. Its instances follow it immediately; nothing was copied."
                : target.IsFaceplate
                    ? "The faceplate object was edited once, in the faceplate. Every instance that opens it shows it."
                    : "The internal node was edited once, in the definition. Every instance shows it.",
        });
    }

    ProjectAgentToolResult GetProjectSummary(AgentSession session)
    {
        // Reading is how a session learns which project is open, so it is where the binding happens.
        BindSessionContext(session);

        var project = ProjectFor(session);
        // The contract problem is inserted at index zero so it survives the cut to 50 entries.
        // diagnosticCount counts Error entries across the whole list, so 70 diagnostics with 60
        // errors show 50 entries and a count of 60, the contract entry included.
        var diagnostics = ProjectModelValidator.Validate(project).Select(StudioProjectCommandService.Map).ToList();
        if (ConnectionContractDiagnostic(session) is { Length: > 0 } contractProblem)
        {
            diagnostics.Insert(0, new ProjectAgentDiagnostic("AGENT_CONTRACT_MISMATCH", "Error", contractProblem, _commands.ProjectPath));
        }

        // Null when no workspace provider is configured, in which case workspaceMatches is always
        // true.
        var workspace = _currentWorkspaceRoot?.Invoke();
        return ProjectAgentToolResult.Ok(new
        {
            id = project.Id,
            name = project.Name,
            path = _commands.ProjectPath,
            currentProjectWorkspace = workspace,
            sessionWorkspace = session.WorkspaceRoot,
            workspaceMatches = WorkspaceMatches(session),
            // A connector reports which Studio it serves, so a session bound to one instance can hold it to that instance rather than to whichever Studio happens to be open.
            instanceId = _instanceId?.Invoke(),
            contextToken = session.ContextToken,
            projectRevision = _commands.RevisionToken,
            view = View(session),
            // Counts only: the full lists come from GetTags and GetProjectTree,
            // so the summary never has to print hundreds of names to establish what exists.
            counts = new
            {
                screens = project.Screens.Count,
                tags = project.Tags.Count,
                connections = project.Connections.Count,
                devices = project.Devices.Count,
                components = project.Components.Count,
                faceplates = project.Faceplates.Count,
                navigationMenus = project.NavigationMenus.Count,
            },
            diagnostics = diagnostics.Take(50),
            diagnosticCount = diagnostics.Count(item => item.Severity == "Error"),
        });
    }

    /// <summary>Why the connector's contract does not fit this Studio, as the sentence to give the client, or null when it fits.</summary>
    string? ConnectionContractDiagnostic(AgentSession session)
        => _connectorContractProblem?.Invoke();

    /// <summary>Whether the session is bound to the workspace Studio has open now. A session with no workspace root, which is every one a client negotiated without naming a folder, is not checked, since there is nothing to compare it against; the refusal in InvokeAsync is about a session that DID name one.</summary>
    bool WorkspaceMatches(AgentSession session)
    {
        // These skip conditions mirror WorkspaceMismatch, so workspaceMatches is false exactly
        // when a mutation from this session would be refused with PROJECT_WORKSPACE_MISMATCH.
        if (string.IsNullOrWhiteSpace(session.WorkspaceRoot)) return true;
        if (_currentWorkspaceRoot is null) return true;

        return AgentWorkspacePath.AreSame(_currentWorkspaceRoot(), session.WorkspaceRoot!);
    }
}
