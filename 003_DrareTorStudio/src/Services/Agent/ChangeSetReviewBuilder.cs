/*
 * Turns an agent change set into a review summary in a single pass over its operations. Each
 * operation kind adds created, updated or deleted counts to a per-entity tally, may add rows
 * describing changed fields or command actions, and ORs risk flags into one accumulated value.
 * After the loop, the validation and evidence flags are copied into a verification record.
 * Everything is then packed into a ChangeSetReview, and the tally is emitted as groups in a fixed
 * display order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Derives the human review of an agent submission from the operations and evidence the
/// contract already carries.
/// </summary>
public static class ChangeSetReviewBuilder
{
    /// <summary>
    /// Operation kinds not matched by the switch add no counts, rows or risk. They are still
    /// included in the operation count passed to the review.
    /// </summary>
    public static ChangeSetReview Of(AgentChangeSet changeSet, string? agentClient = null)
    {
        ArgumentNullException.ThrowIfNull(changeSet);

        // The tally is keyed by the display group name, such as "Tag" or "Node", not by the
        // operation kind, so several kinds can feed one group.
        Counts counts = new();
        List<ChangeSetFieldChange> fieldChanges = [];
        List<ChangeSetCommandChange> commandChanges = [];
        // Starts at None; each case only ever adds flags with bitwise OR, so a flag raised by an
        // earlier operation is never cleared.
        ChangeSetRisk risk = ChangeSetRisk.None;

        foreach (AgentOperation operation in changeSet.Operations)
        {
            switch (operation.Kind)
            {
                case "CreateTags":
                    // The created count is the size of the tag list, or 0 when it is null. For
                    // example, three tags with one writable give Tag created 3 plus the Control
                    // flag.
                    counts.Add("Tag", created: operation.Tags?.Count ?? 0);
                    foreach (TagDefinition tag in operation.Tags ?? [])
                    {
                        if (tag.Writable) risk |= ChangeSetRisk.Control;
                        // Communication risk applies when a tag has a non-empty address or a
                        // protocol whose name is anything other than "Simulator".
                        if (!string.IsNullOrEmpty(tag.Address) || tag.Protocol.ToString() != "Simulator") risk |= ChangeSetRisk.Communication;
                    }
                    break;

                case "UpdateTag":
                case "CreateAlarm":
                    // CreateAlarm is tallied as an update to an existing tag, not as a new entity.
                    counts.Add("Tag", updated: 1);
                    // A row is added only if at least one limit is present. A missing side prints
                    // as empty text, so low 10 with no high gives "10 .. ".
                    if (operation.TagPatch?.Value("lowAlarm") is not null || operation.TagPatch?.Value("highAlarm") is not null)
                        fieldChanges.Add(new ChangeSetFieldChange(operation.TagId ?? "tag", "AlarmLimits", null,
                            $"{operation.TagPatch?.Value("lowAlarm")} .. {operation.TagPatch?.Value("highAlarm")}"));
                    break;

                case "CreateConnectionDevice":
                    // One combined operation counts both a new device and a new connection.
                    counts.Add("Device", created: 1);
                    counts.Add("Connection", created: 1);
                    risk |= ChangeSetRisk.Communication;
                    if (operation.Connection is { } connection)
                        fieldChanges.Add(new ChangeSetFieldChange(operation.Device?.Name ?? connection.Id, "Connection",
                            null, $"{connection.Protocol} {connection.Host}:{connection.Port}"));
                    if (operation.Device is { } device)
                        fieldChanges.Add(new ChangeSetFieldChange(device.Name ?? device.Id, "UnitId", null, device.UnitId.ToString()));
                    break;

                case "CreateDevice":
                    counts.Add("Device", created: 1);
                    risk |= ChangeSetRisk.Communication;
                    if (operation.Device is { } addedDevice)
                        fieldChanges.Add(new ChangeSetFieldChange(addedDevice.Name ?? addedDevice.Id, "Connection", null, addedDevice.ConnectionId));
                    break;

                case "CreateConnection":
                    counts.Add("Connection", created: 1);
                    risk |= ChangeSetRisk.Communication;
                    if (operation.Connection is { } openConnection)
                        fieldChanges.Add(new ChangeSetFieldChange(openConnection.Id, "Connection", null,
                            $"{openConnection.Protocol} {openConnection.Host}:{openConnection.Port}"));
                    break;

                case "CreateBinding":
                case "CreateFaceplateBinding":
                    counts.Add("Binding", created: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "ArrangeNodes":
                case "ArrangeComponentNodes":
                case "ArrangeFaceplateNodes":
                    // Counts one layout update per geometry entry, or 1 when Geometry is null. An
                    // empty list adds 0.
                    counts.Add("Layout", updated: operation.Geometry?.Count ?? 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "CreateScreen":
                    counts.Add("Screen", created: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "AddNode":
                case "AddComponentNode":
                case "AddFaceplateNode":
                    counts.Add("Node", created: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "CreateComponent":
                case "DuplicateComponent":
                    counts.Add("Component", created: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "CreateFaceplate":
                    counts.Add("Faceplate", created: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "DefineComponentInterface":
                case "DefineFaceplateInterface":
                    counts.Add(operation.Kind == "DefineFaceplateInterface" ? "Faceplate" : "Component",
                        updated: 1);
                    // Defining an interface is a Control risk only when it declares commands or
                    // context commands.
                    if (operation.Interface?.Commands?.Count > 0 || operation.Interface?.ContextCommands?.Count > 0)
                        risk |= ChangeSetRisk.Control;
                    break;

                case "ConfigureComponentCommands":
                    // The count is floored at 1: zero or missing mappings count as 1, and four
                    // mappings count as 4.
                    counts.Add("CommandMapping", updated: Math.Max(1, operation.CommandMappings?.Count ?? 1));
                    risk |= ChangeSetRisk.Control;
                    foreach (ComponentCommandConfiguration configuration in operation.CommandMappings ?? [])
                    {
                        // Emits one row per action of every mapping. For example, two commands
                        // with two actions each give four rows.
                        foreach (HmiActionDefinition action in configuration.Mapping?.Actions ?? [])
                            commandChanges.Add(new ChangeSetCommandChange(operation.NodeId ?? "instance", configuration.Command ?? string.Empty,
                                action.ActionType.ToString(), action.Target ?? string.Empty, action.Value, action.DurationMs));
                    }
                    break;

                case "InstantiateComponent":
                case "InstantiateComponents":
                case "ConnectProcessPorts":
                    // Both instantiate kinds count as Node and ConnectProcessPorts counts as
                    // ProcessConnection. Only InstantiateComponents uses the instance count,
                    // falling back to 1 when the list is null.
                    counts.Add(operation.Kind == "InstantiateComponent" ? "Node" :
                               operation.Kind == "InstantiateComponents" ? "Node" :
                               "ProcessConnection",
                        created: operation.Kind == "InstantiateComponents" ? operation.Instances?.Count ?? 1 : 1);
                    risk |= ChangeSetRisk.Layout;
                    if (operation.Kind == "ConnectProcessPorts" && operation.ProcessConnection is { } connectedPort)
                        fieldChanges.Add(new ChangeSetFieldChange(connectedPort.Id, "Ports", null,
                            $"{connectedPort.From.NodeId}.{connectedPort.From.PortId} → {connectedPort.To.NodeId}.{connectedPort.To.PortId}"));
                    break;

                case "SetNodeProperty":
                case "SetComponentProperty":
                case "SetFaceplateProperty":
                    counts.Add("NodeProperty", updated: 1);
                    risk |= ChangeSetRisk.Layout;
                    break;

                case "DeleteEntities":
                    foreach (AgentDeletion deletion in operation.Deletions ?? [])
                        counts.Add(EntityTypeOf(deletion.Type), deleted: 1);
                    // Only connection deletions raise Communication risk, and this check ignores
                    // case.
                    if ((operation.Deletions ?? []).Any(deletion => string.Equals(deletion.Type, "connection", StringComparison.OrdinalIgnoreCase)))
                        risk |= ChangeSetRisk.Communication;
                    break;
            }
        }

        // The change set counts as validated once its ValidatedAtUtc timestamp differs from
        // DateTimeOffset.MinValue.
        ChangeSetVerification verification = new(
            changeSet.Validation.ValidatedAtUtc != DateTimeOffset.MinValue,
            changeSet.Validation.IsValid,
            changeSet.Validation.PackageBuilt,
            changeSet.Validation.PackageSha256,
            changeSet.Evidence.LayoutAnalysed,
            changeSet.Evidence.PreviewRendered,
            changeSet.Evidence.RuntimeReadAttempted,
            changeSet.Evidence.RuntimeWasRunning,
            changeSet.Validation.ErrorCount,
            changeSet.Validation.WarningCount);

        // Any counted change without a flag is raised to at least Layout; an UpdateTag-only
        // submission therefore reads as Layout. It stays None only when nothing was counted.
        if (risk == ChangeSetRisk.None && counts.Total > 0) risk = ChangeSetRisk.Layout;
        // A non-empty client stored on the change set takes precedence over the argument.
        // "external agent" is used only when both are blank. The summary falls back to Description
        // when SubmissionSummary is null or empty.
        return new ChangeSetReview(
            changeSet.Id,
            changeSet.ProjectId,
            string.IsNullOrWhiteSpace(agentClient) && string.IsNullOrWhiteSpace(changeSet.AgentClient) ? "external agent" : changeSet.AgentClient is { Length: > 0 } client ? client : agentClient!,
            changeSet.SubmissionSummary is { Length: > 0 } summary ? summary : changeSet.Description,
            changeSet.Limitations,
            changeSet.CreatedAtUtc,
            changeSet.State,
            counts.Groups(),
            fieldChanges,
            commandChanges,
            risk,
            verification,
            changeSet.Operations.Count,
            changeSet.Entries.Count);
    }

    /// <summary>
    /// Maps deletion type names to tally group names, folding both node variants into "Node". The
    /// match is case-sensitive.
    /// </summary>
    private static string EntityTypeOf(string type) => type switch
    {
        "tag" => "Tag",
        "screen" => "Screen",
        "node" => "Node",
        "device" => "Device",
        "connection" => "Connection",
        "processConnection" => "ProcessConnection",
        "component" => "Component",
        "faceplate" => "Faceplate",
        "componentNode" => "Node",
        "faceplateNode" => "Node",
        _ => "Entity"
    };

    private sealed class Counts
    {
        /// <summary>
        /// Holds one running triple of created, updated and deleted totals per group. Ordinal keys
        /// mean "tag" and "Tag" are separate groups.
        /// </summary>
        private readonly Dictionary<string, (int Created, int Updated, int Deleted)> _values = new(StringComparer.Ordinal);

        /// <summary>
        /// Sums all three columns across every group; this drives the Layout floor applied to risk.
        /// </summary>
        public int Total => _values.Values.Sum(value => value.Created + value.Updated + value.Deleted);

        public void Add(string entityType, int created = 0, int updated = 0, int deleted = 0)
        {
            // A missing key leaves current at (0, 0, 0), so the first Add for a group simply
            // stores its own amounts.
            _values.TryGetValue(entityType, out var current);
            _values[entityType] = (current.Created + created, current.Updated + updated, current.Deleted + deleted);
        }

        /// <summary>
        /// Groups are sorted by Rank first and then by name, giving a stable display order.
        /// </summary>
        public IReadOnlyList<ChangeSetEntityGroup> Groups() => _values
            .OrderBy(pair => Rank(pair.Key))
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new ChangeSetEntityGroup(pair.Key, pair.Value.Created, pair.Value.Updated, pair.Value.Deleted))
            .ToArray();

        /// <summary>
        /// Devices and connections rank first and layout last. Unlisted names such as "Entity"
        /// share rank 12 and are then ordered alphabetically.
        /// </summary>
        private static int Rank(string entityType) => entityType switch
        {
            "Device" => 0,
            "Connection" => 1,
            "Tag" => 2,
            "Screen" => 3,
            "Component" => 4,
            "Faceplate" => 5,
            "Node" => 6,
            "NodeProperty" => 7,
            "Binding" => 8,
            "CommandMapping" => 9,
            "ProcessConnection" => 10,
            "Layout" => 11,
            _ => 12
        };
    }
}
