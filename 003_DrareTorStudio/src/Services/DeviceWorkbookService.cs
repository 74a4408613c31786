/*
 * Imports a device and its tags from an .xlsx workbook in two steps. Preview reads every sheet as
 * text rows through ReadSheets, builds the device and connection from Key/Value rows, and parses
 * tag rows with the tag CSV parser. It then validates the tags and compares them with the device's
 * current tags to produce a list of changes. Apply writes that preview into the project according
 * to an import mode and a policy for missing tags, replacing list entries instead of editing
 * objects. Copies of the tag, device and connection lists taken before and after the change supply
 * the undo and redo actions.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DrareTor.ProjectModel;
using DrareTor.Studio.Services.Agent;

namespace DrareTor.Studio.Services;

/// <summary>
/// Imports a device workbook (.xlsx): an optional sheet "Device" of Key/Value rows (DeviceId, DeviceName, Host, UnitId,
/// ConnectionId, ConnectionName, Protocol, Port, EndpointUrl, PollIntervalMs) and a sheet "Tags" (else the first other
/// sheet) with the columns of the tag CSV files. <see cref="Preview"/> compares it with the device's tags in the project;
/// <see cref="Apply"/> carries the preview into the project.
/// </summary>
public static class DeviceWorkbookService
{
    /// <summary>
    /// Sheet names are matched without regard to case, because ReadSheets keys its dictionary that
    /// way.
    /// </summary>
    public const string DeviceSheet = "Device";
    public const string TagsSheet = "Tags";

    /// <summary>
    /// Reads <paramref name="filePath"/> and lists what importing it changes for the device <paramref name="deviceId"/>
    /// (or the device the workbook's Device sheet names).
    /// </summary>
    public static DeviceWorkbookPreview Preview(MetaProject project, string filePath, string? deviceId)
    {
        ArgumentNullException.ThrowIfNull(project);
        var errors = new List<string>();
        // Exceptions from opening or reading the file reach the caller; validation problems are
        // collected in errors instead.
        var sheets = ReadSheets(filePath);
        DeviceDefinition? incomingDevice = null;
        ConnectionDefinition? incomingConnection = null;
        if (sheets.TryGetValue(DeviceSheet, out var deviceRows))
            (incomingDevice, incomingConnection) = ReadDevice(project, deviceRows, deviceId, errors);

        // A device named in the workbook overrides the selected one. A target device must be
        // given, and it must already exist in the project unless the workbook defines it.
        var targetDeviceId = incomingDevice?.Id ?? deviceId;
        if (string.IsNullOrWhiteSpace(targetDeviceId) || incomingDevice is null && project.FindDevice(targetDeviceId) is null)
            errors.Add("Select a device, or name one in the workbook's Device sheet.");
        // The connection id comes from the workbook first, then from the existing device.
        var connectionId = incomingConnection?.Id ?? incomingDevice?.ConnectionId
            ?? (targetDeviceId is null ? null : project.FindDevice(targetDeviceId)?.ConnectionId);

        // Without a Tags sheet, the first sheet other than Device holds the tags; with neither,
        // there are no tag rows.
        var tagRows = sheets.TryGetValue(TagsSheet, out var rows)
            ? rows
            : sheets.Where(sheet => !sheet.Key.Equals(DeviceSheet, StringComparison.OrdinalIgnoreCase)).Select(sheet => sheet.Value).FirstOrDefault() ?? [];
        var parsed = TagCsvService.ParseRows(tagRows);
        errors.AddRange(parsed.Errors);

        var incoming = new List<TagDefinition>();
        foreach (var tag in parsed.Tags)
        {
            // Tags without a device are given the imported device.
            tag.DeviceId ??= targetDeviceId;
            // A tag is rejected for naming another device, for repeating an id already accepted,
            // or for an id that another device's tag uses in the project; the checks run in that
            // order and only the first failing reason is reported.
            if (!string.Equals(tag.DeviceId, targetDeviceId, StringComparison.Ordinal))
                errors.Add($"Tag '{tag.Id}': device '{tag.DeviceId}' is not the imported device '{targetDeviceId}'.");
            else if (incoming.Any(other => other.Id == tag.Id))
                errors.Add($"Tag '{tag.Id}' appears more than once.");
            else if (project.FindTag(tag.Id) is { } other && !string.Equals(other.DeviceId, targetDeviceId, StringComparison.Ordinal))
                errors.Add($"Tag '{tag.Id}' already belongs to device '{other.DeviceId}'.");
            else
                incoming.Add(tag);
        }

        // The scope is the set of tags the project currently assigns to this device; it is empty
        // when no device is targeted.
        var scope = project.Tags.Where(tag => targetDeviceId is not null && string.Equals(tag.DeviceId, targetDeviceId, StringComparison.Ordinal)).ToArray();
        var changes = new List<WorkbookTagChange>();
        foreach (var tag in incoming)
        {
            var existing = scope.FirstOrDefault(candidate => candidate.Id == tag.Id);
            if (existing is null)
            {
                // A new tag is summarised by its name, protocol, address and data type.
                changes.Add(new(WorkbookChangeKind.Add, tag.Id, $"{tag.Name} {tag.Protocol} {tag.Address} {tag.DataType}".Trim(), []));
                continue;
            }
            // An existing tag appears only when a compared field differs, so identical tags
            // produce no change.
            var differences = Differences(existing, tag);
            if (differences.Count > 0)
                changes.Add(new(WorkbookChangeKind.Edit, tag.Id, string.Join(", ", differences), Usages(project, tag.Id)));
        }
        // Scoped tags missing from the workbook are listed as Reference when something in the
        // project uses them, else as Remove.
        foreach (var tag in scope.Where(tag => incoming.All(candidate => candidate.Id != tag.Id)))
        {
            var usages = Usages(project, tag.Id);
            changes.Add(new(usages.Count > 0 ? WorkbookChangeKind.Reference : WorkbookChangeKind.Remove, tag.Id,
                $"{tag.Name}: not in the workbook", usages));
        }
        // Errors are also listed as Warning rows among the changes.
        changes.AddRange(errors.Select(error => new WorkbookTagChange(WorkbookChangeKind.Warning, string.Empty, error, [])));

        return new DeviceWorkbookPreview
        {
            FilePath = filePath,
            DeviceId = targetDeviceId ?? string.Empty,
            ConnectionId = connectionId,
            IncomingTags = incoming,
            Changes = changes,
            Errors = errors,
            ScopeTagIds = scope.Select(tag => tag.Id).ToHashSet(StringComparer.Ordinal),
            IsTagScope = incomingDevice is null,
            IncomingDevice = incomingDevice,
            IncomingConnection = incomingConnection
        };
    }

    /// <summary>
    /// Carries <paramref name="preview"/> into <paramref name="project"/>; returns the steps that undo and redo it.
    /// Objects are replaced, never changed in place, so the steps only swap list contents.
    /// </summary>
    public static (Action Undo, Action Redo) Apply(MetaProject project, DeviceWorkbookPreview preview, WorkbookImportMode mode, WorkbookMissingPolicy missingPolicy)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(preview);
        // An invalid preview is rejected with its errors joined into the message, before anything
        // changes.
        if (!preview.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, preview.Errors));
        // The snapshot copies the list contents, not the objects; because objects are replaced
        // rather than changed in place, restoring the lists is enough to undo.
        var before = Snapshot.Take(project);

        // The connection and the device are replaced by id, or appended when new.
        if (preview.IncomingConnection is { } connection) Replace(project.Connections, item => item.Id == connection.Id, connection);
        if (preview.IncomingDevice is { } device) Replace(project.Devices, item => item.Id == device.Id, device);
        // New tags are always added, and existing ones are merged only outside AddOnly mode.
        foreach (var tag in preview.IncomingTags)
        {
            var index = IndexOf(project.Tags, tag.Id);
            if (index < 0) project.Tags.Add(tag);
            else if (mode != WorkbookImportMode.AddOnly) project.Tags[index] = Merge(project.Tags[index], tag);
        }
        // Scoped tags missing from the workbook are removed under ReplaceScope or the Delete
        // policy, replaced by a disabled copy under the Disable policy, and kept under any other
        // policy; AddOnly never touches them.
        if (mode != WorkbookImportMode.AddOnly)
        {
            foreach (var id in preview.ScopeTagIds.Where(id => preview.IncomingTags.All(tag => tag.Id != id)))
            {
                var index = IndexOf(project.Tags, id);
                // A tag that has left the project since the preview was made is skipped.
                if (index < 0) continue;
                if (mode == WorkbookImportMode.ReplaceScope || missingPolicy == WorkbookMissingPolicy.Delete)
                    project.Tags.RemoveAt(index);
                else if (missingPolicy == WorkbookMissingPolicy.Disable)
                {
                    // Merging a tag with itself makes a copy, so the disabled tag is a new object
                    // and the snapshot's original stays enabled for undo.
                    var disabled = Merge(project.Tags[index], project.Tags[index]);
                    disabled.Enabled = false;
                    project.Tags[index] = disabled;
                }
            }
        }

        var after = Snapshot.Take(project);
        // Undo and redo restore whole lists as they were at these two moments, so they overwrite
        // anything changed in between.
        return (() => before.Restore(project), () => after.Restore(project));
    }

    private static (DeviceDefinition?, ConnectionDefinition?) ReadDevice(MetaProject project, IReadOnlyList<string[]> rows, string? deviceId, List<string> errors)
    {
        // A row needs a key and a value. Keys are trimmed and matched without case, the first row
        // wins for a repeated key, and an empty value counts as absent.
        var values = rows.Where(row => row.Length >= 2 && !string.IsNullOrWhiteSpace(row[0]))
            .GroupBy(row => row[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        string? Value(string key) => values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

        // A DeviceId in the sheet wins over the selected device.
        var id = Value("DeviceId") ?? deviceId;
        if (string.IsNullOrWhiteSpace(id))
        {
            errors.Add("Device sheet: DeviceId is missing.");
            return (null, null);
        }
        var existing = project.FindDevice(id);
        // Each field falls back to the existing device's value, then to a default: the name to the
        // id, the unit id to 1 and the poll interval to 1000 ms.
        var device = new DeviceDefinition(id, Value("DeviceName") ?? existing?.Name ?? id)
        {
            ConnectionId = Value("ConnectionId") ?? existing?.ConnectionId,
            Host = Value("Host") ?? existing?.Host ?? string.Empty,
            UnitId = Integer(Value("UnitId"), existing?.UnitId ?? 1, "UnitId", errors),
            DefaultPollIntervalMs = Integer(Value("PollIntervalMs"), existing?.DefaultPollIntervalMs ?? 1000, "PollIntervalMs", errors)
        };
        // Without a connection id there is no connection to import.
        if (device.ConnectionId is null) return (device, null);

        var current = project.FindConnection(device.ConnectionId);
        // The protocol keeps the existing connection's value, else Modbus TCP; the sheet's text is
        // parsed without regard to case, and unknown text adds an error.
        var protocol = current?.Protocol ?? TagProtocol.ModbusTcp;
        if (Value("Protocol") is { } protocolText && !Enum.TryParse(protocolText, true, out protocol))
            errors.Add($"Device sheet: unknown protocol '{protocolText}'.");
        // The connection reuses the sheet's Host and takes its unit id and poll interval from the
        // device; settings the sheet has no row for are kept from the existing connection or given
        // defaults, e.g. port 502 and 3000 ms timeouts.
        var connection = new ConnectionDefinition(device.ConnectionId, Value("ConnectionName") ?? current?.Name ?? device.ConnectionId, protocol)
        {
            DeviceId = device.Id,
            Host = Value("Host") ?? current?.Host ?? string.Empty,
            Port = Integer(Value("Port"), current?.Port ?? 502, "Port", errors),
            UnitId = device.UnitId,
            EndpointUrl = Value("EndpointUrl") ?? current?.EndpointUrl,
            UseSecurity = current?.UseSecurity ?? false,
            ConnectTimeoutMs = current?.ConnectTimeoutMs ?? 3000,
            RequestTimeoutMs = current?.RequestTimeoutMs ?? 3000,
            DefaultPollIntervalMs = device.DefaultPollIntervalMs,
            RetryCount = current?.RetryCount ?? 3,
            ReconnectDelayMs = current?.ReconnectDelayMs ?? 5000
        };
        return (device, connection);
    }

    private static int Integer(string? text, int fallback, string key, List<string> errors)
    {
        // A missing value uses the fallback without comment, and a non-integer uses it too but
        // records an error. Parsing is culture-invariant and allows no separators, so '1 000' or
        // '1.5' is rejected.
        if (text is null) return fallback;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
        errors.Add($"Device sheet: {key} '{text}' is not a whole number.");
        return fallback;
    }

    private static IReadOnlyList<string> Differences(TagDefinition current, TagDefinition incoming)
    {
        var result = new List<string>();
        // Null is compared as an empty string, so a blank cell against a null field is no
        // difference; each difference reads 'name: old → new'.
        void Check(string name, object? left, object? right)
        {
            if (!Equals(left ?? string.Empty, right ?? string.Empty)) result.Add($"{name}: {left} → {right}");
        }
        Check(nameof(TagDefinition.Name), current.Name, incoming.Name);
        Check(nameof(TagDefinition.Description), current.Description, incoming.Description);
        Check(nameof(TagDefinition.ConnectionId), current.ConnectionId, incoming.ConnectionId);
        Check(nameof(TagDefinition.Protocol), current.Protocol, incoming.Protocol);
        Check(nameof(TagDefinition.Address), current.Address, incoming.Address);
        Check(nameof(TagDefinition.DataType), current.DataType, incoming.DataType);
        Check(nameof(TagDefinition.PollIntervalMs), current.PollIntervalMs, incoming.PollIntervalMs);
        Check(nameof(TagDefinition.Unit), current.Unit, incoming.Unit);
        Check(nameof(TagDefinition.Writable), current.Writable, incoming.Writable);
        Check(nameof(TagDefinition.Enabled), current.Enabled, incoming.Enabled);
        Check(nameof(TagDefinition.Scale), current.Scale, incoming.Scale);
        Check(nameof(TagDefinition.Offset), current.Offset, incoming.Offset);
        Check(nameof(TagDefinition.LowAlarm), current.LowAlarm, incoming.LowAlarm);
        Check(nameof(TagDefinition.HighAlarm), current.HighAlarm, incoming.HighAlarm);
        Check(nameof(TagDefinition.TestValue), current.TestValue, incoming.TestValue);
        Check(nameof(TagDefinition.FolderId), current.FolderId, incoming.FolderId);
        return result;
    }

    /// <summary>
    /// Each place in the project that refers to the tag, as 'owner (detail)'; a non-empty list
    /// turns a removal into Reference.
    /// </summary>
    private static IReadOnlyList<string> Usages(MetaProject project, string tagId) =>
        ProjectReferenceIndex.ForTag(project, tagId).Select(reference => $"{reference.Owner} ({reference.Detail})").ToArray();

    /// <summary>A new tag with the workbook's columns from <paramref name="incoming"/> and the rest (Modbus order, OPC UA source) from <paramref name="current"/>.</summary>
    private static TagDefinition Merge(TagDefinition current, TagDefinition incoming) => new(current.Id, incoming.DataType)
    {
        Name = incoming.Name, Description = incoming.Description, FolderId = incoming.FolderId ?? current.FolderId,
        DeviceId = incoming.DeviceId, ConnectionId = incoming.ConnectionId, Protocol = incoming.Protocol, Address = incoming.Address,
        Unit = incoming.Unit, Offset = incoming.Offset, Scale = incoming.Scale, PollIntervalMs = incoming.PollIntervalMs,
        Enabled = incoming.Enabled, TestValue = incoming.TestValue, Writable = incoming.Writable,
        LowAlarm = incoming.LowAlarm, HighAlarm = incoming.HighAlarm,
        ByteOrder = current.ByteOrder, WordOrder = current.WordOrder,
        OpcNamespaceUri = current.OpcNamespaceUri, OpcBrowsePath = current.OpcBrowsePath, OpcSourceName = current.OpcSourceName,
        OpcSourceDataType = current.OpcSourceDataType, OpcSourceWritable = current.OpcSourceWritable,
        SourceStatus = current.SourceStatus, LastSourceCheckUtc = current.LastSourceCheckUtc
    };

    /// <summary>
    /// Exact-id linear search; -1 when the id is absent.
    /// </summary>
    private static int IndexOf(IList<TagDefinition> tags, string id)
    {
        for (var index = 0; index < tags.Count; index++)
            if (tags[index].Id == id) return index;
        return -1;
    }

    /// <summary>
    /// Replaces the first match only, and appends the item when nothing matches.
    /// </summary>
    private static void Replace<T>(IList<T> items, Func<T, bool> match, T replacement)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (!match(items[index])) continue;
            items[index] = replacement;
            return;
        }
        items.Add(replacement);
    }

    /// <summary>The rows of each sheet of an .xlsx workbook as text, cells placed by their column letters.</summary>
    internal static Dictionary<string, IReadOnlyList<string[]>> ReadSheets(string filePath)
    {
        // The workbook is opened read-only.
        using var document = SpreadsheetDocument.Open(filePath, false);
        var workbook = document.WorkbookPart ?? throw new InvalidDataException($"'{filePath}' holds no workbook.");
        // Shared strings are reduced to their text, rich-text runs included, so cells that index
        // the table get plain text.
        var shared = workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? [];
        var result = new Dictionary<string, IReadOnlyList<string[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in workbook.Workbook?.Sheets?.Elements<Sheet>() ?? [])
        {
            // Sheets without a worksheet part, such as chart sheets, are skipped.
            if (sheet.Id?.Value is not { } partId || workbook.GetPartById(partId) is not WorksheetPart part) continue;
            var rows = new List<string[]>();
            foreach (var row in part.Worksheet?.Descendants<Row>() ?? [])
            {
                var cells = new List<string>();
                foreach (var cell in row.Elements<Cell>())
                {
                    // Empty cells are often left out of the XML, so blanks are padded up to each
                    // cell's column. Example: cells A1 and C1 give ['a', '', 'c']. A cell without
                    // a reference gets column 0 and so just follows the previous cell.
                    var column = ColumnIndex(cell.CellReference?.Value);
                    while (cells.Count < column) cells.Add(string.Empty);
                    cells.Add(CellText(cell, shared));
                }
                rows.Add(cells.ToArray());
            }
            // A later sheet whose name matches an earlier one, ignoring case, replaces it.
            result[sheet.Name?.Value ?? string.Empty] = rows;
        }
        return result;
    }

    /// <summary>
    /// Reads the reference's leading letters as base-26 digits with A = 1, then makes the result
    /// zero-based; the row digits are ignored. Example: 'AB12' gives 1 × 26 + 2 = 28, so index 27.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        var index = 0;
        foreach (var character in reference ?? string.Empty)
        {
            if (!char.IsAsciiLetter(character)) break;
            index = index * 26 + char.ToUpperInvariant(character) - 'A' + 1;
        }
        return Math.Max(index - 1, 0);
    }

    private static string CellText(Cell cell, IReadOnlyList<string> shared)
    {
        var value = cell.CellValue?.Text ?? string.Empty;
        // Shared-string cells store an index into the table, and an out-of-range or unparsable
        // index gives empty text.
        if (cell.DataType?.Value == CellValues.SharedString)
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index < shared.Count ? shared[index] : string.Empty;
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.InnerText ?? string.Empty;
        // Boolean cells store 1 or 0 and become True or False.
        if (cell.DataType?.Value == CellValues.Boolean) return value == "1" ? bool.TrueString : bool.FalseString;
        // Other cells, numbers included, return their stored text without number formatting, so a
        // date appears as its serial number.
        return value;
    }

    /// <summary>
    /// Arrays captured from the project's lists; Restore clears each list and refills it, so the
    /// project keeps the same list objects.
    /// </summary>
    private sealed record Snapshot(TagDefinition[] Tags, DeviceDefinition[] Devices, ConnectionDefinition[] Connections)
    {
        public static Snapshot Take(MetaProject project) => new(project.Tags.ToArray(), project.Devices.ToArray(), project.Connections.ToArray());

        public void Restore(MetaProject project)
        {
            Fill(project.Tags, Tags);
            Fill(project.Devices, Devices);
            Fill(project.Connections, Connections);
        }

        private static void Fill<T>(IList<T> target, IEnumerable<T> items)
        {
            target.Clear();
            foreach (var item in items) target.Add(item);
        }
    }
}
