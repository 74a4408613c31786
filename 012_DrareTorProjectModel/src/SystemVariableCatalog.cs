/*
 * Fixed catalog of nine read-only runtime variables, each under the SYS. prefix. The list is built
 * once, and a dictionary keyed by exact, case-sensitive id serves Find and TryGet. IsReservedId
 * instead checks the prefix case-insensitively, so an id can be reserved without being in the
 * catalog.
 */
using System.Collections.ObjectModel;

namespace DrareTor.ProjectModel;

/// <summary>
/// One catalog entry, typed with the same TagDataType enum that TagDefinition uses.
/// </summary>
public sealed record SystemVariableDefinition(String Id, String Name, String Description, TagDataType DataType, Boolean Writable);

public static class SystemVariableCatalog
{
    public const String ReservedPrefix = "SYS.";
    public const String RuntimeOnlineId = "SYS.Runtime.Online";
    public const String RuntimeUptimeSecondsId = "SYS.Runtime.UptimeSeconds";
    public const String RuntimeVersionId = "SYS.Runtime.Version";
    public const String ProjectId = "SYS.Project.Id";
    public const String TagsTotalCountId = "SYS.Tags.TotalCount";
    public const String TagsGoodCountId = "SYS.Tags.GoodCount";
    public const String TagsBadCountId = "SYS.Tags.BadCount";
    public const String TagsForcedCountId = "SYS.Tags.ForcedCount";
    public const String CommandsQueueLengthId = "SYS.Commands.QueueLength";

    /// <summary>
    /// All exposes the entries in this order, and every entry has Writable set to false.
    /// </summary>
    private static readonly ReadOnlyCollection<SystemVariableDefinition> Definitions =
        Array.AsReadOnly([
            new SystemVariableDefinition(RuntimeOnlineId, "Runtime online", "True while the Runtime process is online and serving this project.", TagDataType.Boolean, false),
            new SystemVariableDefinition(RuntimeUptimeSecondsId, "Runtime uptime", "Number of seconds elapsed since the Runtime process started.", TagDataType.Integer, false),
            new SystemVariableDefinition(RuntimeVersionId, "Runtime version", "Version of the Runtime executable serving the project.", TagDataType.String, false),
            new SystemVariableDefinition(ProjectId, "Project ID", "Stable technical identifier of the project loaded by Runtime.", TagDataType.String, false),
            new SystemVariableDefinition(TagsTotalCountId, "Total tag count", "Total number of device tags loaded by Runtime.", TagDataType.Integer, false),
            new SystemVariableDefinition(TagsGoodCountId, "Good tag count", "Number of device tags whose current quality is Good.", TagDataType.Integer, false),
            new SystemVariableDefinition(TagsBadCountId, "Bad tag count", "Number of device tags whose current quality is Bad.", TagDataType.Integer, false),
            new SystemVariableDefinition(TagsForcedCountId, "Forced tag count", "Number of device tags currently held at a forced value.", TagDataType.Integer, false),
            new SystemVariableDefinition(CommandsQueueLengthId, "Command queue length", "Number of write commands waiting for or currently using a protocol driver.", TagDataType.Integer, false)
        ]);
    /// <summary>
    /// ToDictionary throws if two entries share an id, which would fail type initialization, so
    /// each id here must stay unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<String, SystemVariableDefinition> DefinitionsById =
        new ReadOnlyDictionary<String, SystemVariableDefinition>(Definitions.ToDictionary(definition => definition.Id, StringComparer.Ordinal));

    public static IReadOnlyList<SystemVariableDefinition> All => Definitions;

    /// <summary>
    /// The null check is needed because TryGetValue throws on a null key; a null or unknown id
    /// yields null.
    /// </summary>
    public static SystemVariableDefinition? Find(String id) => id is not null && DefinitionsById.TryGetValue(id, out var value) ? value : null;

    public static Boolean TryGet(String id, out SystemVariableDefinition definition)
    {
        if (id is not null && DefinitionsById.TryGetValue(id, out var value))
        {
            definition = value;
            return true;
        }

        // null! only satisfies the out contract, so callers must check the return value before
        // using definition.
        definition = null!;
        return false;
    }

    /// <summary>
    /// Example: sys.runtime.online counts as reserved here, yet Find returns null for it because
    /// lookup is ordinal and case-sensitive. Null, empty or whitespace ids are never reserved.
    /// </summary>
    public static Boolean IsReservedId(String? id) => !String.IsNullOrWhiteSpace(id) && id.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase);
}
