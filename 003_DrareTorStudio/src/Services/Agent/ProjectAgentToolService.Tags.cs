/*
 * Implements the deletion, screen preview, tag creation and tag binding tools of the agent tool
 * service. Deletion and tag creation require the session's active change set, owned by the same
 * session, and pass an AgentOperation to the command layer through TryApplyOperation; nothing
 * reaches the engineer's project until the change set is applied. Deletion checks every entity
 * against ProjectReferenceIndex and applies a batch whole or not at all. Tag creation assembles
 * Modbus addresses and infers protocols, then attaches warnings that do not block the write.
 * Binding checks the tag, node and property against the session's snapshot only when a change set
 * is active, then records through Apply.
 */
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;
using DrareTor.Security;
using DrareTor.Studio.Services.Preview;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Executes project tools for one agent session. Write requests are checked
/// against the project snapshot of the session's change set.
/// </summary>
public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    // ── Deletion ────────────────────────────────────────────────────────────
    //
    // An entity that something else in the project still references is not
    // removed, because the surviving reference would no longer resolve.
    // ProjectReferenceIndex enumerates every place in the project an entity
    // is mentioned.

    private ProjectAgentToolResult DeleteEntities(
        AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        // Argument shape is checked before the change set, so an empty list fails as
        // invalid_arguments even for a session that has no change set.
        var request = Read<DeleteEntitiesRequest>(arguments);
        if (request.Entities is not { Count: > 0 })
            return ProjectAgentToolResult.Fail("invalid_arguments",
                "At least one entity is required.");
        if (string.IsNullOrWhiteSpace(session.ActiveChangeSetId))
            return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before using write tools.");

        // Any change set not owned by this session is refused here, whether the agent asks to
        // delete or only asks for a dry run.
        if (_commands.FindChangeSet(session.ActiveChangeSetId)?.SessionId != session.SessionId)
            return ProjectAgentToolResult.Fail("change_set_ownership", "This change set belongs to another agent session.");

        var project = ProjectFor(session);
        var deletions = new List<AgentDeletion>();
        var report = new List<object>();
        var refused = false;
        // Types are canonicalised and ids trimmed up front, with a null id becoming empty. The
        // whole batch exists before the loop because DeletedInBatch compares every target against
        // all the others.
        var batch = request.Entities.Select(entity => new AgentDeletion(AgentEntityTypes.Canonical(entity.Type),
            (entity.Id ?? string.Empty).Trim(), entity.ScreenId, entity.ComponentId, entity.FaceplateId)).ToArray();

        foreach (var target in batch)
        {
            var type = target.Type;
            // An unsupported type is reported and marks the batch as refused, but the loop goes
            // on, so one call reports every entity.
            if (!ProjectReferenceIndex.SupportedTypes.Contains(type, StringComparer.Ordinal))
            {
                refused = true;
                report.Add(new
                {
                    type, id = target.Id, deleted = false,
                    reason = $"'{type}' cannot be deleted through this tool.",
                    supportedTypes = ProjectReferenceIndex.SupportedTypes,
                    references = Array.Empty<object>(),
                });
                continue;
            }

            // Existence is looked up first; a missing entity gets no reference lookup and an empty
            // reference list.
            var exists = ProjectReferenceIndex.Exists(project, target);
            // References held by entities deleted in the same batch go with them.
            IReadOnlyList<ProjectReference> references = exists
                ? ProjectReferenceIndex.For(project, target).Where(reference => !DeletedInBatch(reference, target, batch)).ToArray()
                : Array.Empty<ProjectReference>();
            // A tag that is repointed at a replacement may still be referenced: its references move to the replacement tag.
            var repointed = !string.IsNullOrWhiteSpace(request.ReplacementTagId) && type == "tag";
            // Deletion is allowed only for an existing entity with no references left, or for a
            // tag when a replacement tag was named. With a replacement, every tag in the batch
            // counts as repointed.
            var allowed = exists && (references.Count == 0 || repointed);
            if (!allowed) refused = true;

            deletions.Add(target);
            report.Add(new
            {
                type,
                id = target.Id,
                screenId = target.ScreenId,
                exists,
                deleted = allowed,
                reason = !exists
                    ? "No such entity in the draft."
                    : references.Count == 0
                        ? null
                        : repointed
                            ? $"Every reference is repointed at replacement tag '{request.ReplacementTagId}'."
                            : "Something in the project still references this entity. Rework those references first, or delete the referencing entities in the same batch.",
                references = references.Select(reference => new
                {
                    referenceType = reference.ReferenceType,
                    owner = reference.Owner,
                    detail = reference.Detail,
                }),
            });
        }

        // Both a refusal and a dry run return Ok with applied=false rather than a Fail result, so
        // the per-entity report reaches the caller. 'allowed' tells whether a real run would have
        // been accepted.
        if (refused || request.DryRun == true)
        {
            // A batch is applied whole or not at all: one entity that cannot be deleted fails the call, and the report says what a caller would have to change.
            return ProjectAgentToolResult.Ok(new
            {
                applied = false,
                allowed = !refused,
                dryRun = request.DryRun == true,
                entities = report,
                message = refused
                    ? "Nothing was deleted: a batch is applied whole or not at all."
                    : "Nothing was deleted because dryRun was requested. The analysis above is what a delete would do.",
            });
        }

        var operation = new AgentOperation
        {
            Kind = "DeleteEntities",
            Tool = tool.Name,
            Deletions = deletions,
            ReplacementTagId = request.ReplacementTagId,
        };
        // The command layer can still refuse the operation after these checks; its message is
        // passed on as delete_refused.
        if (!_commands.TryApplyOperation(session.ActiveChangeSetId, operation, out var message, out var entry))
            return ProjectAgentToolResult.Fail("delete_refused", message);

        return ProjectAgentToolResult.Ok(new
        {
            applied = true,
            allowed = true,
            changeSetId = session.ActiveChangeSetId,
            entry = new
            {
                entry.Index,
                kind = entry.Kind.ToString(),
                entry.EntityType,
                entry.EntityId,
                entry.Title,
                entry.After,
            },
            entities = report,
            message = "Recorded in the draft. Nothing changes in the engineer's project until it is applied.",
        });
    }

    /// <summary>Whether the reference's owner, or the screen, component or faceplate holding it, is in the batch.</summary>
    private static bool DeletedInBatch(ProjectReference reference, AgentDeletion target, IReadOnlyList<AgentDeletion> batch) =>
        batch.Any(deletion => reference.ReferenceType switch
        {
            "tag" or "device" or "component" => deletion.Type == reference.ReferenceType && deletion.Id == reference.Owner,
            // A node's process connections are on the node's own screen.
            "processConnection" => deletion.Type == reference.ReferenceType && deletion.Id == reference.Owner && deletion.ScreenId == target.ScreenId,
            "binding" or "propertyBinding" or "action" or "componentInstance" or "groupMember" => deletion.Type switch
            {
                "screen" or "component" or "faceplate" => reference.Owner == deletion.Id || reference.Owner.StartsWith(deletion.Id + "/", StringComparison.Ordinal),
                "node" => reference.Owner == deletion.ScreenId + "/" + deletion.Id,
                "componentNode" => reference.Owner == deletion.ComponentId + "/" + deletion.Id,
                "faceplateNode" => reference.Owner == deletion.FaceplateId + "/" + deletion.Id,
                _ => false
            },
            _ => false
        });

    /// <summary>
    /// Renders one screen as PNG from either the live project or this session's draft, so the agent
    /// can look at its work. Nothing is written to the project.
    /// </summary>
    private async Task<ProjectAgentToolResult> RenderScreenPreviewAsync(
        AgentSession session, RenderScreenPreviewRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ScreenId))
            return ProjectAgentToolResult.Fail("invalid_arguments", "A screenId is required.");
        if (_preview is null)
            return ProjectAgentToolResult.Fail("preview_unavailable", "This Studio host cannot render previews.");

        // The view defaults to "live" and is trimmed and lower-cased, so " Draft " is accepted as
        // "draft".
        var view = (request.View ?? "live").Trim().ToLowerInvariant();
        if (view is not ("live" or "draft"))
            return ProjectAgentToolResult.Fail("invalid_arguments", $"view must be 'live' or 'draft', not '{request.View}'.");

        // Which project the screen is taken from: the session's draft, or the live project.
        string? changeSetId = null;
        MetaProject project;
        if (view == "draft")
        {
            // The list pattern matches only a non-null string of at least one character, so a null
            // or empty change set id gives no change set.
            var changeSet = session.ActiveChangeSetId is [_, ..] id ? _commands.FindChangeSet(id) : null;
            if (changeSet is null || !string.Equals(changeSet.SessionId, session.SessionId, StringComparison.Ordinal))
                return ProjectAgentToolResult.Fail("no_draft",
                    "This session has no active draft. Call BeginChangeSet first, or ask for view='live'.");
            // Only a Draft or Submitted change set still describes a pending draft; in any other
            // state this is refused with the state's name.
            if (changeSet.State is not (AgentChangeState.Draft or AgentChangeState.Submitted))
                return ProjectAgentToolResult.Fail("no_draft",
                    $"This session's change set is {changeSet.State} and no longer describes a draft to preview. " +
                    "Call BeginChangeSet to start a new one, or ask for view='live'.");
            changeSetId = changeSet.Id;
            project = _commands.ProjectFor(changeSetId);
        }
        else
        {
            project = _commands.Project;
        }

        var screen = project.FindScreen(request.ScreenId);
        if (screen is null)
            return ProjectAgentToolResult.Fail("unknown_screen",
                $"Screen '{request.ScreenId}' does not exist in the {(view == "draft" ? "draft" : "project")}. Use GetScreens to list the screens of this state.");

        // The revision token is read before rendering, so the response reports the revision that
        // was current when the frame was built.
        var revision = _commands.RevisionToken;
        // The component map lets component instances on the screen be drawn from their
        // definitions. A missing width or height is sent to the preview as 0.
        var frame = new RenderSceneProjector().Project(screen, null,
            IndustrialComponentLibrary.ComponentMap(project), null, null, null);
        var image = new ScreenPreviewRequest(frame, request.Width ?? 0, request.Height ?? 0);

        ScreenPreviewImage rendered;
        try
        {
            // Only ScreenPreviewException is turned into a preview_failed result, naming the stage
            // that failed; any other exception propagates to the caller.
            rendered = await _preview.RenderAsync(image, cancellationToken);
        }
        catch (ScreenPreviewException failure)
        {
            return ProjectAgentToolResult.Fail("preview_failed",
                $"The preview could not be produced during '{failure.Stage}': {failure.Message}");
        }
        // The size limit is checked after rendering because the PNG length is known only then; the
        // error suggests a smaller size.
        if (rendered.Png.Length > ScreenPreviewLimits.MaxResponseBytes)
            return ProjectAgentToolResult.Fail("preview_too_large",
                $"The preview is {rendered.Png.Length} bytes, over the {ScreenPreviewLimits.MaxResponseBytes} byte limit. Ask for a smaller width and height.");

        return ProjectAgentToolResult.Ok(new
        {
            screenId = screen.Id,
            view,
            changeSetId,
            projectRevision = revision,
            pixelWidth = rendered.PixelWidth,
            pixelHeight = rendered.PixelHeight,
            bytes = rendered.Png.Length,
            sizedFrom = "project",
            visualCheckpoint = false,
            diagnostics = rendered.Diagnostics,
        }).WithImage("image/png", rendered.Png);
    }

    /// <summary>
    /// Builds every tag first and returns on the first invalid one, so a bad tag anywhere in the
    /// batch means none are recorded.
    /// </summary>
    private ProjectAgentToolResult CreateTags(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<CreateTagsRequest>(arguments);
        if (request.Tags is not { Count: > 0 })
            return ProjectAgentToolResult.Fail("invalid_arguments", "At least one tag is required.");

        var tags = new List<TagDefinition>();
        foreach (var item in request.Tags)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
                return ProjectAgentToolResult.Fail("invalid_arguments", "Every tag needs a name.");

            // A tag can name its register either the old way ('address') or as three separate facts ('area' + 'registerOffset' + 'encoding') that are assembled into an address. Sending both is refused.
            var address = item.Address;
            // Any one of area, registerOffset or encoding switches a tag to the assembled form.
            // Missing pieces take defaults: a Boolean tag with only registerOffset 5 becomes a
            // coil address with encoding "bool", and an absent offset means register 0.
            if (item.RegisterOffset is not null || !string.IsNullOrWhiteSpace(item.Area) || !string.IsNullOrWhiteSpace(item.Encoding))
            {
                if (!string.IsNullOrWhiteSpace(address))
                    return ProjectAgentToolResult.Fail("invalid_arguments",
                        $"Tag '{item.Name}': send either 'address' or 'area'+'registerOffset'+'encoding', not both.");
                try
                {
                    address = ModbusTagRangeGenerator.BuildAddress(
                        string.IsNullOrWhiteSpace(item.Area) ? DefaultArea(item.DataType) : item.Area,
                        item.RegisterOffset ?? 0,
                        string.IsNullOrWhiteSpace(item.Encoding) ? DefaultEncoding(item.DataType) : item.Encoding);
                }
                catch (ArgumentException failure)
                {
                    // BuildAddress reports bad pieces as ArgumentException; its message is passed
                    // on, prefixed with the tag's name.
                    return ProjectAgentToolResult.Fail("invalid_arguments", $"Tag '{item.Name}': {failure.Message}");
                }
            }

            // The protocol is inferred from the address only when neither the tag nor the request
            // names one; a protocol named on the tag beats one named on the request.
            var protocol = item.Protocol is null && request.Protocol is null
                ? InferProtocol(address)
                : ParseProtocol(item.Protocol ?? request.Protocol);
            // A blank id gets a generated one. Device and connection fall back to the request's
            // values. Unset engineering fields default to scale 1, offset 0, empty unit, no alarm
            // limits and not writable.
            tags.Add(new TagDefinition(
                string.IsNullOrWhiteSpace(item.Id) ? NewId("tag") : item.Id!,
                ParseDataType(item.DataType))
            {
                Name = item.Name,
                DeviceId = item.DeviceId ?? request.DeviceId,
                ConnectionId = item.ConnectionId ?? request.ConnectionId,
                Protocol = protocol,
                Address = address,
                Unit = item.Unit ?? string.Empty,
                Scale = item.Scale ?? 1,
                Offset = item.Offset ?? 0,
                Writable = item.Writable ?? false,
                TestValue = item.TestValue,
                LowAlarm = item.LowAlarm,
                HighAlarm = item.HighAlarm,
            });
        }

        // Warnings are computed on the built tags and only returned; they never stop the write.
        var warnings = DescribeSuspiciousAddressing(tags).Concat(DescribeInventedEngineeringMetadata(tags)).ToArray();

        var id = session.ActiveChangeSetId;
        // The change set check comes after argument validation, so argument errors are reported
        // even for a session with no change set.
        if (string.IsNullOrWhiteSpace(id) || _commands.FindChangeSet(id)?.SessionId != session.SessionId)
            return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before using write tools.");

        var operation = new AgentOperation { Kind = "CreateTags", Tool = tool.Name, Tags = tags };
        if (!_commands.TryApplyOperation(id, operation, out var message, out var entry))
            return ProjectAgentToolResult.Fail("write_refused", message);

        return ProjectAgentToolResult.Ok(new
        {
            changeSetId = id,
            entry = new
            {
                entry.Index,
                kind = entry.Kind.ToString(),
                entry.EntityType,
                entry.EntityId,
                entry.Title,
                entry.After,
            },
            tags = tags.Select(tag => new
            {
                tag.Id,
                tag.Name,
                dataType = tag.DataType.ToString(),
                protocol = tag.Protocol.ToString(),
                tag.Address,
                tag.DeviceId,
                tag.Scale,
                tag.Offset,
                tag.Unit,
                tag.LowAlarm,
                tag.HighAlarm,
                tag.Writable,
                tag.TestValue,
            }),
            warnings,
            message = "Recorded in the draft. Nothing changes in the engineer's project until it is applied.",
        });
    }

    /// <summary>Engineering metadata (scale, offset, unit, alarm limits) supplied for a tag that communicates with a device. The project cannot verify these values, so they are returned as warnings rather than refusals: the transcript shows the engineer which values were supplied.</summary>
    private static IReadOnlyList<string> DescribeInventedEngineeringMetadata(IReadOnlyList<TagDefinition> tags)
    {
        // Simulator tags are skipped. Every other tag gets one warning that lists whichever
        // engineering fields differ from the defaults.
        var warnings = new List<string>();
        foreach (var tag in tags.Where(tag => tag.Protocol != TagProtocol.Simulator))
        {
            var supplied = SuppliedEngineeringMetadata(tag);
            if (supplied.Count == 0) continue;
            warnings.Add($"Tag '{tag.Name}' ({tag.Id}) was created with engineering metadata the project cannot verify: " +
                $"{string.Join(", ", supplied)}. Scaling, units, sensor range and alarm limits must come from the " +
                "engineer or from authoritative device documentation. Never infer them from observed register values, " +
                "from a tag name or from a plausible-looking range; when they were not given, leave scale=1, offset=0, " +
                "unit empty and no alarm limits.");
        }
        return warnings;
    }

    private static IReadOnlyList<string> SuppliedEngineeringMetadata(TagDefinition tag)
    {
        var present = new List<string>();
        // Any scale other than exactly 1 is listed: scale 0.1 is reported as "scale=0.1",
        // formatted with the invariant culture.
        if (Math.Abs(tag.Scale - 1) > double.Epsilon) present.Add($"scale={Number(tag.Scale)}");
        if (Math.Abs(tag.Offset) > double.Epsilon) present.Add($"offset={Number(tag.Offset)}");
        if (!string.IsNullOrWhiteSpace(tag.Unit)) present.Add($"unit='{tag.Unit}'");
        if (tag.LowAlarm.HasValue) present.Add($"lowAlarm={Number(tag.LowAlarm.Value)}");
        if (tag.HighAlarm.HasValue) present.Add($"highAlarm={Number(tag.HighAlarm.Value)}");
        return present;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.' whatever the host's culture is.
    /// </summary>
    private static string Number(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Modbus register addressing mistakes that a gateway turns into plausible wrong values rather than an error: several tags sharing one address with different engineering offsets, and addresses that do not parse. Reported as warnings rather than refusals.</summary>
    private static IReadOnlyList<string> DescribeSuspiciousAddressing(IReadOnlyList<TagDefinition> tags)
    {
        var warnings = new List<string>();
        // Only Modbus TCP tags with a non-blank address are examined.
        var modbus = tags.Where(tag => tag.Protocol == TagProtocol.ModbusTcp && !string.IsNullOrWhiteSpace(tag.Address)).ToArray();
        // Addresses are grouped case-insensitively. A group warns when it holds more than one tag
        // and at least one of them has a non-zero offset. For example, two tags on the same
        // address with offsets 0 and 5 give "2 tags share ... (5)".
        foreach (var group in modbus.GroupBy(tag => tag.Address, StringComparer.OrdinalIgnoreCase))
        {
            var same = group.ToArray();
            var offsets = same.Where(tag => Math.Abs(tag.Offset) > double.Epsilon).Select(tag => tag.Offset).Distinct().ToArray();
            if (same.Length > 1 && offsets.Length > 0)
                warnings.Add($"{same.Length} tags share the Modbus address '{group.Key}' while carrying different engineering " +
                    $"offsets ({string.Join(", ", offsets.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture)))}). " +
                    "The register number belongs in the address (or in area+registerOffset); 'offset' is applied to the engineering value " +
                    "after decoding, so this batch probably reads one register several times.");
        }
        // Every Modbus address that TryParseAddress rejects gets its own warning, including
        // addresses already named in a shared-address warning.
        foreach (var tag in modbus.Where(tag => !ModbusTagRangeGenerator.TryParseAddress(tag.Address, out _, out _, out _)))
            warnings.Add($"Tag '{tag.Name}' has the Modbus address '{tag.Address}', which is not of the form " +
                "'<area>/<zero-based register>?encoding=<encoding>'.");
        return warnings;
    }

    /// <summary>The area a data type reads from, for tools called the old way with 'dataType' and no 'area'.</summary>
    private static string DefaultArea(string? dataType) =>
        ParseDataType(dataType) is TagDataType.Boolean ? "coil" : "holding-register";

    /// <summary>
    /// Used only when a tag gives area pieces without an encoding. Double maps to "float32-be";
    /// every type without its own case maps to "uint16".
    /// </summary>
    private static string DefaultEncoding(string? dataType) => ParseDataType(dataType) switch
    {
        TagDataType.Boolean => "bool",
        TagDataType.Double => "float32-be",
        TagDataType.String => "utf8",
        _ => "uint16",
    };

    /// <summary>
    /// An address counts as Modbus when it begins with a supported area name followed by '/',
    /// ignoring case. Anything else, including a blank address, is treated as Simulator.
    /// </summary>
    private static TagProtocol InferProtocol(string? address) =>
        !string.IsNullOrWhiteSpace(address) && ModbusTagRangeGenerator.SupportedAreas.Any(area =>
            address.StartsWith(area + "/", StringComparison.OrdinalIgnoreCase))
            ? TagProtocol.ModbusTcp
            : TagProtocol.Simulator;

    private ProjectAgentToolResult BindTag(AgentSession session, ProjectAgentTool tool, JsonElement arguments)
    {
        var request = Read<CreateBindingRequest>(arguments);
        // The checks run only when the session has an active change set; without one the request
        // goes straight to Apply.
        if (session.ActiveChangeSetId is { Length: > 0 })
        {
            // Checked against the session's project snapshot, not the engineer's project — which may have gained or lost tags since.
            var snapshot = ProjectFor(session);
            if (!snapshot.Tags.Any(tag => string.Equals(tag.Id, request.TagId, StringComparison.Ordinal)))
            {
                // The error lists at most the first five tag ids of the snapshot.
                var known = string.Join(", ", snapshot.Tags.Take(5).Select(tag => tag.Id));
                return ProjectAgentToolResult.Fail("write_refused",
                    $"Tag '{request.TagId}' does not exist in this project. Known tags include: {known}.");
            }
            var screen = snapshot.FindScreen(request.ScreenId ?? string.Empty);
            var node = screen?.Nodes.FirstOrDefault(item => string.Equals(item.Id, request.NodeId, StringComparison.Ordinal));
            if (node is null)
                return ProjectAgentToolResult.Fail("write_refused",
                    $"Node '{request.NodeId}' does not exist on screen '{request.ScreenId}'. AddNode returns the real " +
                    "id in entry.entityId; read it back with GetScreen.");
            // The property is matched case-insensitively by either its key or its property name,
            // so both forms of the name are accepted.
            var descriptors = NodePropertyCatalog.Common([node]);
            var target = descriptors.FirstOrDefault(item => string.Equals(item.Key, request.Property, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.PropertyName, request.Property, StringComparison.OrdinalIgnoreCase));
            // Components are handled before the property-catalog checks and return from inside
            // this branch, so a slot name is valid here even if the node's catalog does not list
            // it.
            if (node is ComponentInstanceNode component)
            {
                // A component's variable slots are declared by the component definition, not by the node's property catalog: the bindable parameters of the definition are the slots.
                var definition = DrareTor.ProjectModel.IndustrialComponentLibrary.Find(snapshot, component.DefinitionId);
                var slots = (definition?.Parameters.Where(DrareTor.ProjectModel.ComponentParameterSemantics.IsBindable)
                            .ToArray() ?? [])
                            ?? [];
                // The slot is matched case-insensitively, but the operation records slot.Name, so
                // a binding stores the definition's exact spelling: "state" is stored as "State".
                var slot = slots.FirstOrDefault(parameter => string.Equals(parameter.Name, request.Property, StringComparison.OrdinalIgnoreCase));
                if (slot is null)
                    return ProjectAgentToolResult.Fail("write_refused",
                        $"'{request.Property}' is not a binding slot of component '{component.DefinitionId}'. Bindable " +
                        $"slots: {(slots.Length == 0 ? "none" : string.Join(", ", slots.Select(item => item.Name)))}. " +
                        "A configuration parameter is set with SetNodeProperty instead.");
                return Apply(
                    session, tool, arguments, request,
                    value => new AgentOperation
                    {
                        Kind = "CreateBinding",
                        Tool = tool.Name,
                        ScreenId = value.ScreenId,
                        NodeId = value.NodeId,
                        Property = slot.Name,
                        TagReference = value.TagId,
                    });
            }
            if (target is null)
            {
                var knownProperties = string.Join(", ", descriptors.Select(item => item.Key));
                return ProjectAgentToolResult.Fail("write_refused",
                    $"Property '{request.Property}' does not exist on node kind '{node.Kind}'. Known properties: {knownProperties}.");
            }
            // Only properties that hold a tag reference, or that have a dynamic binding target, can be bound to a tag.
            var bindable = descriptors
                .Where(item => NodePropertyCatalog.IsTagReference(item.PropertyName)
                    || NodePropertyCatalog.DynamicBindingTarget(item.PropertyName, [node]) is not null)
                .Select(item => item.Key).ToArray();
            if (!bindable.Contains(target.Key, StringComparer.Ordinal))
                return ProjectAgentToolResult.Fail("write_refused",
                    $"property '{request.Property}' is not tag-bindable for node kind '{node.Kind}'. " +
                    $"Tag-bindable properties: {string.Join(", ", bindable)}.");
        }
        // Ordinary nodes are recorded with the property exactly as the request spelled it, unlike
        // component slots.
        return Apply(
            session, tool, arguments, request,
            value => new AgentOperation
            {
                Kind = "CreateBinding",
                Tool = tool.Name,
                ScreenId = value.ScreenId,
                NodeId = value.NodeId,
                Property = value.Property,
                TagReference = value.TagId,
            });
    }
}
