/*
 * Turns agent tool arguments into project changes that are recorded in a draft change set rather
 * than applied to the open project. Arguments arrive as a JsonElement and are either deserialized
 * into one of the nested request classes or read field by field with ReadProperty and PatchFrom.
 * Each write then finds the change set that belongs to the calling session and hands an
 * AgentOperation to _commands.TryApplyOperation, and any refusal is returned as a failed
 * ProjectAgentToolResult instead of an exception. Write tools only work after the session has an
 * active change set, which is what the "Call BeginChangeSet" failures tell the caller.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectModel;
using DrareTor.Rendering;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Implements every typed project tool. Handlers read an immutable snapshot or build an AgentOperation, then delegate mutation to ProjectCommandService.
/// </summary>
public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// The JSON property names UpdateTag copies into a patch; anything sent under another name is
    /// ignored. JsonElement.TryGetProperty matches case-sensitively, so "Name" does not fill
    /// "name".
    /// </summary>
    private static readonly string[] UpdateTagFields =
        ["name","description","unit","dataType","address","protocol","scale","offset","writable","testValue","lowAlarm","highAlarm","pollIntervalMs","enabled","deviceId","connectionId","folderId"];

    /// <summary>
    /// Walks the common property descriptors of this single node and returns the Key of the first
    /// one whose dynamic binding target equals target exactly (ordinal); null when none matches.
    /// </summary>
    private static string? PropertyKeyForBindingTarget(SceneNode node, string target) =>
        NodePropertyCatalog.Common([node]).FirstOrDefault(descriptor => string.Equals(NodePropertyCatalog.DynamicBindingTarget(descriptor.PropertyName, [node]), target, StringComparison.Ordinal))?.Key;

    /// <summary>Applies one already-decoded write request.</summary>
    private ProjectAgentToolResult Apply<TRequest>(AgentSession session, ProjectAgentTool tool, System.Text.Json.JsonElement arguments,
        TRequest? request, Func<TRequest, AgentOperation> build)
    {
        // Checked before the change set, so unreadable arguments report invalid_arguments even
        // when no draft is open.
        if (request is null) return ProjectAgentToolResult.Fail("invalid_arguments", "The arguments could not be read.");
        // Writes go into the session's own CHANGE SET — a private Draft the engineer reviews
        // before it is applied. There is no way for a tool to reach the real project any more.
        var id = session.ActiveChangeSetId;
        // A change set that is not found gives a null SessionId and is refused like one owned by
        // another session, so a tool cannot write into someone else's draft.
        if (string.IsNullOrWhiteSpace(id) || _commands.FindChangeSet(id)?.SessionId != session.SessionId)
            return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before using write tools.");
        // build runs only after both checks pass; the command service's reason is passed back
        // unchanged under the write_refused code.
        if (!_commands.TryApplyOperation(id, build(request), out var reason, out var entry))
            return ProjectAgentToolResult.Fail("write_refused", reason);
        // The reply echoes the recorded entry (its index, kind as text, entity and After value) so
        // the caller can see what the draft now holds.
        return ProjectAgentToolResult.Ok(new { changeSetId = id, entry = new { entry.Index, Kind = entry.Kind.ToString(), entry.EntityType, entry.EntityId, entry.Title, entry.After },
            note = "Recorded in the draft. Nothing changes in the engineer's project until it is applied." });
    }

    /// <summary>The change set a tool is working in: the one the caller names, else the session's open one.</summary>
    private AgentChangeSet? ResolveChangeSet(AgentSession session, ChangeSetRequest request)
    {
        // An explicit ChangeSetId wins; a blank or whitespace one falls back to the session's
        // active id, e.g. ChangeSetId "" with active "cs_1" looks up cs_1.
        var id = string.IsNullOrWhiteSpace(request.ChangeSetId) ? session.ActiveChangeSetId : request.ChangeSetId;
        var changeSet = string.IsNullOrWhiteSpace(id) ? null : _commands.FindChangeSet(id);
        // A change set owned by another session resolves to null, exactly as a missing one does,
        // so callers cannot tell the two apart.
        return changeSet?.SessionId != session.SessionId ? null : changeSet;
    }

    /// <summary>The whole draft for Studio and the chat: its entries, the compiler's answer, the result of the last apply.</summary>
    private static AgentChangeSetView View(AgentChangeSet changeSet) => new(
        changeSet.Id, changeSet.State.ToString(), changeSet.Description, changeSet.CreatedAtUtc, changeSet.Summary,
        changeSet.Operations.Count, changeSet.Validation, changeSet.Entries)
    {
        FailureReason = changeSet.FailureReason,
        CompletedOperations = changeSet.CompletedOperations,
        ApplyDiagnostics = changeSet.ApplyDiagnostics
    };

    /// <summary>Decodes the arguments object, treating an absent or empty object as "no parameters".</summary>
    private T Read<T>(JsonElement arguments) where T : class =>
        arguments.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? Activator.CreateInstance<T>()
            : JsonSerializer.Deserialize<T>(arguments, AgentJson.Options) ?? Activator.CreateInstance<T>();

    /// <summary>
    /// _studio is invoked on every call; with no open project this throws InvalidOperationException
    /// rather than returning a failed tool result, so callers must expect the exception.
    /// </summary>
    private StudioViewModel RequireStudio() =>
        _studio() ?? throw new InvalidOperationException("No project is open in Studio.");

    /// <summary>Captures only the fields the caller actually supplied, so an update never blanks the rest of the tag.</summary>
    private static AgentTagPatch PatchFrom(string tagId, JsonElement arguments, params string[] fields)
    {
        // Keys are the field names exactly as passed in, compared ordinally.
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Anything other than a JSON object yields an empty patch rather than an error. A property
        // sent as JSON null is kept with a null value, which is different from leaving it out.
        // Numbers and other kinds keep their raw JSON text, so 12.5 becomes "12.5".
        if (arguments.ValueKind == JsonValueKind.Object)
            foreach (var field in fields)
                if (arguments.TryGetProperty(field, out var value))
                    values[field] = value.ValueKind switch
                    {
                        JsonValueKind.Undefined or JsonValueKind.Null => null,
                        JsonValueKind.String => value.GetString(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => value.ToString()
                    };
        // Only the supplied fields are carried, so the command service can tell "set to null" from
        // "not mentioned".
        return new AgentTagPatch(tagId ?? string.Empty, values);
    }

    /// <summary>
    /// Records an UpdateTag operation built from a partial patch rather than a full TagDefinition,
    /// so fields the caller leaves out keep their current values.
    /// </summary>
    private ProjectAgentToolResult UpdateTag(AgentSession session, ProjectAgentTool tool, System.Text.Json.JsonElement arguments)
    {
        // Read straight from the raw arguments; a tagId sent as a number is not a string and
        // therefore counts as missing.
        var tagId = ReadProperty(arguments, "tagId");
        if (string.IsNullOrWhiteSpace(tagId)) return ProjectAgentToolResult.Fail("invalid_arguments", "UpdateTag needs the id of the tag to change.");
        var patch = PatchFrom(tagId, arguments, UpdateTagFields);
        // A naming refactor with nothing attached used to succeed as a silent no-op, which the
        // engineer read as the change having worked. Now it says so.
        if (patch.Fields.Count == 0)
            return ProjectAgentToolResult.Fail("invalid_arguments", "UpdateTag needs at least one field to change; nothing was sent, so nothing was changed.");
        // An empty ChangeSetRequest carries no id, so this always targets the session's active
        // change set.
        var changeSet = ResolveChangeSet(session, new ChangeSetRequest());
        if (changeSet is null) return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before changing the project.");
        var operation = new AgentOperation { Kind = "UpdateTag", Tool = tool.Name, TagId = tagId, TagPatch = patch };
        // Refusals here use the operation_refused code, unlike the write_refused code Apply uses.
        if (!_commands.TryApplyOperation(changeSet.Id, operation, out var reason, out var entry))
            return ProjectAgentToolResult.Fail("operation_refused", reason);
        // changed lists the patch's ChangedFields; entry is read with ?. so a null entry gives a
        // null title instead of throwing.
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, tagId, changed = patch.ChangedFields, entry = entry?.Title });
    }

    /// <summary>
    /// Records a CreateAlarm operation as a tag patch limited to the two alarm limits; any other
    /// fields in the arguments are dropped by PatchFrom.
    /// </summary>
    private ProjectAgentToolResult CreateAlarm(AgentSession session, ProjectAgentTool tool, System.Text.Json.JsonElement arguments)
    {
        var tagId = ReadProperty(arguments, "tagId");
        if (string.IsNullOrWhiteSpace(tagId)) return ProjectAgentToolResult.Fail("invalid_arguments", "CreateAlarm needs the id of the tag to alarm on.");
        var patch = PatchFrom(tagId, arguments, "lowAlarm", "highAlarm");
        // Uses patch.Has to require at least one of the two limits; a call with neither is refused
        // before a change set is looked up.
        if (!patch.Has("lowAlarm") && !patch.Has("highAlarm"))
            return ProjectAgentToolResult.Fail("invalid_arguments", "CreateAlarm needs lowAlarm, highAlarm, or both.");
        var changeSet = ResolveChangeSet(session, new ChangeSetRequest());
        if (changeSet is null) return ProjectAgentToolResult.Fail("no_change_set", "Call BeginChangeSet before changing the project.");
        var operation = new AgentOperation { Kind = "CreateAlarm", Tool = tool.Name, TagId = tagId, TagPatch = patch };
        if (!_commands.TryApplyOperation(changeSet.Id, operation, out var reason, out var entry))
            return ProjectAgentToolResult.Fail("operation_refused", reason);
        return ProjectAgentToolResult.Ok(new { changeSetId = changeSet.Id, tagId, changed = patch.ChangedFields, entry = entry?.Title });
    }

    /// <summary>
    /// Reads one optional string property off a tool-arguments object; null when the object or the property is absent or is not a string.
    /// </summary>
    private static string? ReadProperty(JsonElement arguments, string name) =>
        arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String
            ? null
            : property.GetString();

    /// <summary>
    /// Builds a complete tag from the typed request, so every absent value becomes a default. For
    /// example, a request with only TagId "t1" yields Name "", Unit "", data type Double
    /// (ParseDataType(null)), Scale 1, Offset 0 and Writable false.
    /// </summary>
    private static TagDefinition UpdateExistingTag(UpdateTagRequest request) => new(request.TagId ?? string.Empty, ParseDataType(request.DataType))
    {
        Name = request.Name ?? string.Empty,
        Unit = request.Unit ?? string.Empty,
        Address = request.Address,
        Scale = request.Scale ?? 1,
        Offset = request.Offset ?? 0,
        Writable = request.Writable ?? false,
        TestValue = request.TestValue,
        LowAlarm = request.LowAlarm,
        HighAlarm = request.HighAlarm
    };

    /// <summary>
    /// Keeps the first 8 of the 32 hex digits that the "N" format produces (it has no hyphens),
    /// giving ids such as "action_" followed by 8 hex characters.
    /// </summary>
    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Input is trimmed and lowercased, so " Int32 " maps to Integer. Null, empty or unknown text
    /// such as "float" falls through to Double.
    /// </summary>
    private static TagDataType ParseDataType(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "bool" or "boolean" => TagDataType.Boolean,
        "integer" or "int" or "int32" => TagDataType.Integer,
        "text" or "string" => TagDataType.String,
        _ => TagDataType.Double
    };

    /// <summary>
    /// "Modbus-TCP" maps to ModbusTcp after lowercasing; null or any unrecognised protocol becomes
    /// Simulator.
    /// </summary>
    private static TagProtocol ParseProtocol(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "modbus" or "modbus-tcp" or "modbustcp" => TagProtocol.ModbusTcp,
        "opcua" or "opc-ua" or "opcua-tcp" => TagProtocol.OpcUa,
        _ => TagProtocol.Simulator
    };

    /// <summary>
    /// Only the three listed kinds are recognised; null or anything else gives Standard.
    /// </summary>
    private static ScreenKind ParseScreenKind(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "popup" => ScreenKind.Popup,
        "common" => ScreenKind.Common,
        "dialog" => ScreenKind.Dialog,
        _ => ScreenKind.Standard
    };

    /// <summary>The label an instance shows: its own Label override, else the definition's name unless the definition exposes a Label parameter.</summary>
    internal static string InstanceLabel(ComponentInstanceNode instance, ComponentDefinition definition)
    {
        // A whitespace-only override is ignored and falls through to the definition.
        if (instance.Overrides.TryGetValue("Label", out var label) && !string.IsNullOrWhiteSpace(label)) return label;
        // The parameter name is compared case-insensitively. With no override, a definition "Pump"
        // that has a "label" parameter gives "", while one without it gives "Pump".
        return definition.Parameters.Any(parameter => string.Equals(parameter.Name, "Label", StringComparison.OrdinalIgnoreCase))
            ? string.Empty
            : definition.Name;
    }

    /// <summary>
    /// The surface being edited, together with whichever id selected it: a screen, a component or a
    /// faceplate.
    /// </summary>
    private sealed record DesignSurfaceTarget(ScreenDefinition Surface, string? ScreenId, string? ComponentId, string? FaceplateId)
    {
        /// <summary>
        /// If several ids are set, faceplate takes precedence over component, and component over
        /// screen.
        /// </summary>
        public string Kind => FaceplateId is not null ? "faceplate" : ComponentId is not null ? "component" : "screen";
        public bool IsComponent => ComponentId is not null;
        public bool IsFaceplate => FaceplateId is not null;
    }

    /// <summary>
    /// Argument shapes decoded by Read&lt;T&gt;. Every property is nullable, so a missing JSON
    /// property stays null and each handler picks its own default.
    /// </summary>
    private sealed class SearchRequest { public string? Query { get; set; } public string? Type { get; set; } public int? Limit { get; set; } }
    /// <summary>
    /// Filters for a tag listing, with Offset and Limit for paging; each filter is optional.
    /// </summary>
    private sealed class TagQuery
    {
        public string? DeviceId { get; set; }
        public string? ConnectionId { get; set; }
        public string? NameContains { get; set; }
        public bool? WritableOnly { get; set; }
        public int? Offset { get; set; }
        public int? Limit { get; set; }
    }
    private sealed class ScreenRequest { public string? ScreenId { get; set; } }
    private sealed class KindRequest { public string? Kind { get; set; } }
    private sealed class ReadTagsRequest { public List<string>? TagIds { get; set; } public int? Limit { get; set; } }
    private sealed class BeginChangeSetRequest { public string? Description { get; set; } }
    /// <summary>
    /// ResolveChangeSet reads only ChangeSetId; UpdateTag and CreateAlarm pass an empty instance so
    /// the session's active draft is used.
    /// </summary>
    private sealed class ChangeSetRequest { public string? ChangeSetId { get; set; } public string? Summary { get; set; } public List<string>? Limitations { get; set; } }

    /// <summary>
    /// Connection settings arrive as loose values; Protocol is free text rather than a TagProtocol
    /// value.
    /// </summary>
    private sealed class CreateConnectionRequest
    {
        public string? ConnectionId { get; set; }
        public string? Name { get; set; }
        public string? Protocol { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public int? UnitId { get; set; }
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public int? PollIntervalMs { get; set; }
    }
    private sealed class CreateDeviceRequest
    {
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public string? ConnectionId { get; set; }
        public string? Host { get; set; }
        public int? UnitId { get; set; }
    }
    private sealed class CreateTagsRequest
    {
        public string? DeviceId { get; set; }
        public string? ConnectionId { get; set; }
        public string? Protocol { get; set; }
        public List<TagRequest>? Tags { get; set; }
    }
    /// <summary>
    /// One tag inside CreateTagsRequest; it carries its own DeviceId, ConnectionId and Protocol
    /// next to the batch-level ones.
    /// </summary>
    private sealed class TagRequest
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? DataType { get; set; }
        public string? Address { get; set; }
        public string? Area { get; set; }
        public int? RegisterOffset { get; set; }
        public string? Encoding { get; set; }
        public string? Unit { get; set; }
        public double? Scale { get; set; }
        public double? Offset { get; set; }
        public bool? Writable { get; set; }
        public string? TestValue { get; set; }
        public double? LowAlarm { get; set; }
        public double? HighAlarm { get; set; }
        public string? DeviceId { get; set; }
        public string? ConnectionId { get; set; }
        public string? Protocol { get; set; }
    }
    /// <summary>
    /// The typed shape UpdateExistingTag consumes. It has fewer fields than UpdateTagFields, which
    /// also covers description, protocol, pollIntervalMs, enabled and the device, connection and
    /// folder ids.
    /// </summary>
    private sealed class UpdateTagRequest
    {
        public string? TagId { get; set; }
        public string? Name { get; set; }
        public string? DataType { get; set; }
        public string? Address { get; set; }
        public string? Unit { get; set; }
        public double? Scale { get; set; }
        public double? Offset { get; set; }
        public bool? Writable { get; set; }
        public string? TestValue { get; set; }
        public double? LowAlarm { get; set; }
        public double? HighAlarm { get; set; }
    }
    private sealed class AnalyzeScreenLayoutRequest { public string? ScreenId { get; set; } public string? ComponentId { get; set; } public string? FaceplateId { get; set; } public string? View { get; set; } }
    private sealed class ArrangeNodesRequest { public string? ScreenId { get; set; } public string? ComponentId { get; set; } public string? FaceplateId { get; set; } public List<ArrangeOperationRequest>? Operations { get; set; } }
    private sealed class RenderScreenPreviewRequest { public string? ScreenId { get; set; } public string? View { get; set; } public int? Width { get; set; } public int? Height { get; set; } }
    private sealed class DeleteEntitiesRequest { public List<DeleteEntityRequest>? Entities { get; set; } public string? ReplacementTagId { get; set; } public bool? DryRun { get; set; } }
    private sealed class DeleteEntityRequest { public string? Type { get; set; } public string? Id { get; set; } public string? ScreenId { get; set; } public string? ComponentId { get; set; } public string? FaceplateId { get; set; } }
    private sealed class CreateAlarmRequest { public string? TagId { get; set; } public double? LowAlarm { get; set; } public double? HighAlarm { get; set; } }
    private sealed class CreateScreenRequest { public string? ScreenId { get; set; } public string? Name { get; set; } public double? Width { get; set; } public double? Height { get; set; } public string? Kind { get; set; } }
    private sealed class AddNodeRequest { public string? ScreenId { get; set; } public string? ComponentId { get; set; } public string? FaceplateId { get; set; } public string? Kind { get; set; } public string? DefinitionId { get; set; } public double? X { get; set; } public double? Y { get; set; } public string? NodeId { get; set; } }
    private sealed class SetNodePropertyRequest { public string? ScreenId { get; set; } public string? ComponentId { get; set; } public string? FaceplateId { get; set; } public string? NodeId { get; set; } public string? Property { get; set; } public string? Value { get; set; } }
    private sealed class CreateBindingRequest { public string? ScreenId { get; set; } public string? NodeId { get; set; } public string? Property { get; set; } public string? TagId { get; set; } }
    private sealed class CreateComponentRequest { public string? ComponentId { get; set; } public string? Name { get; set; } public string? Category { get; set; } public string? Description { get; set; } public string? Keywords { get; set; } public double? Width { get; set; } public double? Height { get; set; } public string? ResizeMode { get; set; } public string? FolderId { get; set; } }
    private sealed class CreateFaceplateRequest { public string? FaceplateId { get; set; } public string? Name { get; set; } public string? Category { get; set; } public string? Description { get; set; } public double? Width { get; set; } public double? Height { get; set; } public string? ComponentId { get; set; } public string? FolderId { get; set; } }
    private sealed class GetFaceplateRequest { public string? FaceplateId { get; set; } }
    private sealed class RenderFaceplatePreviewRequest { public string? FaceplateId { get; set; } public string? ComponentInstanceId { get; set; } public string? ScreenId { get; set; } public Dictionary<string, string>? ContextValues { get; set; } public string? View { get; set; } public int? Width { get; set; } public int? Height { get; set; } }
    private sealed class DuplicateComponentRequest { public string? ComponentId { get; set; } public string? NewComponentId { get; set; } public string? Name { get; set; } }
    private sealed class DefineComponentInterfaceRequest
    {
        public string? ComponentId { get; set; }
        public string? FaceplateId { get; set; }
        public List<ComponentParameterRequest>? Parameters { get; set; }
        public List<ComponentParameterRequest>? BindingSlots { get; set; }
        public List<ComponentPortRequest>? Ports { get; set; }
        public List<ComponentOrientationRuleRequest>? OrientationRules { get; set; }
        public List<ComponentCommandRequest>? Commands { get; set; }
        public List<ComponentCommandEventRequest>? CommandEvents { get; set; }
        public List<FaceplateContextBindingRequest>? ContextBindings { get; set; }
        public List<FaceplateContextCommandRequest>? ContextCommands { get; set; }
    }
    private sealed class ConfigureComponentCommandsRequest
    {
        public string? ScreenId { get; set; }
        public string? NodeId { get; set; }
        public Dictionary<string, ComponentCommandMappingRequest>? Commands { get; set; }
    }
    private sealed class ComponentCommandMappingRequest
    {
        public string? ActionId { get; set; }
        public string? Name { get; set; }
        public List<ActionRequest>? Actions { get; set; }
        public bool? Remove { get; set; }
    }
    /// <summary>
    /// Consumed by TryBuildAction; Type must name an HmiActionType member and every other field is
    /// optional.
    /// </summary>
    private sealed class ActionRequest
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public string? Target { get; set; }
        public string? Value { get; set; }
        public string? Source { get; set; }
        public int? DurationMs { get; set; }
        public string? Condition { get; set; }
        public bool? Enabled { get; set; }
    }
    private sealed class GetComponentRequest { public string? ComponentId { get; set; } }
    private sealed class RenderComponentPreviewRequest { public string? ComponentId { get; set; } public string? View { get; set; } public int? Width { get; set; } public int? Height { get; set; } public Dictionary<string, string>? Parameters { get; set; } public Dictionary<string, string>? Values { get; set; } }
    private sealed class ProcessPortEndpointRequest { public string? NodeId { get; set; } public string? PortId { get; set; } }
    private sealed class WaypointRequest { public double? X { get; set; } public double? Y { get; set; } }
    private sealed class InstantiateRequest { public string? ComponentId { get; set; } public string? ScreenId { get; set; } public string? IntoComponentId { get; set; } public double? X { get; set; } public double? Y { get; set; } public double? Width { get; set; } public double? Height { get; set; } public Dictionary<string, string>? Parameters { get; set; } public Dictionary<string, string>? Bindings { get; set; } public string? Context { get; set; } public List<InstancePlacementRequest>? Instances { get; set; } }
    private sealed class InstancePlacementRequest { public string? InstanceId { get; set; } public double? X { get; set; } public double? Y { get; set; } public double? Width { get; set; } public double? Height { get; set; } public Dictionary<string, string>? Parameters { get; set; } public Dictionary<string, string>? Bindings { get; set; } }
    private sealed class ConnectProcessPortsRequest { public Dictionary<string, string>? Parameters { get; set; } public string? ScreenId { get; set; } public ProcessPortEndpointRequest? From { get; set; } public ProcessPortEndpointRequest? To { get; set; } public string? RouteMode { get; set; } public string? ConnectionId { get; set; } public List<WaypointRequest>? ManualWaypoints { get; set; } }

    /// <summary>The component whose interface an instance must satisfy: the definition it was placed from.</summary>
    private static string InterfaceComponentId(ComponentInstanceNode instance, ComponentDefinition definition) =>
        string.IsNullOrWhiteSpace(definition.Id) ? instance.DefinitionId : definition.Id;

    /// <summary>One action of a command mapping from the agent's request; refused when its type is not an action the model knows.</summary>
    private static bool TryBuildAction(ActionRequest request, out HmiActionDefinition? action, out string error)
    {
        // Out parameters must be assigned on every path, so action starts as null for the failure
        // return.
        action = null;
        // Enum.TryParse also accepts numeric text such as "999"; Enum.IsDefined then rejects any
        // value that is not a declared member. Matching ignores case after trimming.
        if (string.IsNullOrWhiteSpace(request.Type) || !Enum.TryParse(request.Type.Trim(), ignoreCase: true, out HmiActionType type) || !Enum.IsDefined(type))
        {
            // The message lists every HmiActionType name so the agent can retry with a valid type.
            error = $"Action type '{request.Type}' is not known. Use one of: {string.Join(", ", Enum.GetNames<HmiActionType>())}.";
            return false;
        }

        // Defaults: a fresh "action_" id when none is given, empty strings for Target, Value,
        // Source and Condition, a DurationMs of 500 and Enabled true.
        action = new HmiActionDefinition
        {
            Id = string.IsNullOrWhiteSpace(request.Id) ? NewId("action") : request.Id.Trim(),
            ActionType = type,
            Target = request.Target ?? string.Empty,
            Value = request.Value ?? string.Empty,
            Source = request.Source ?? string.Empty,
            DurationMs = request.DurationMs ?? 500,
            Condition = request.Condition ?? string.Empty,
            Enabled = request.Enabled ?? true
        };
        // error is always assigned, empty on success, because out parameters must be set before
        // returning.
        error = string.Empty;
        return true;
    }
}
