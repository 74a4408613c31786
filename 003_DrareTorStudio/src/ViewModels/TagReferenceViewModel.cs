/*
 * Wraps one tag definition for display in tag lists and pickers. The constructor resolves the
 * tag's device, connection and folder chain once and fixes the display name, path, protocol label,
 * address summary, Modbus and OPC UA fields, and tooltip. The six preview strings are the only
 * properties with setters. MarkPreviewPending, the two SetPreview overloads and SetPreviewError
 * each overwrite all six and then call NotifyPreviewChanged, so bound views refresh together.
 * Matches runs a text filter over both the computed and the raw tag fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using DrareTor.MetaML;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.ProjectCompiler;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime.Core;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Positional record, so two tokens are equal when all nine components are equal under each
/// component type's own equality.
/// </summary>
internal sealed record ModalEditToken(StudioViewModel Owner, string Context, long Generation, ModalEditKind Kind, string? Id, string Source, DocumentViewModel? Document, long EditorRevision, string? Instances);

public sealed class TagReferenceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The device, connection and folder lists are optional; when a list is null, the name derived
    /// from it stays empty.
    /// </summary>
    public TagReferenceViewModel(TagDefinition tag, IReadOnlyList<DeviceDefinition>? devices = null, IReadOnlyList<ConnectionDefinition>? connections = null, bool includeSourceGroup = false, IReadOnlyList<ProjectFolderDefinition>? folders = null)
    {
        Tag = tag ?? throw new ArgumentNullException(nameof(tag));
        SourceKind = DynamicBindingSourceFactory.Classify(tag);
        DeviceDefinition? device = devices?.FirstOrDefault(item => item.Id == tag.DeviceId);
        // The tag's own ConnectionId is tried first, and the connection of the tag's device is the
        // fallback.
        ConnectionDefinition? connection = connections?.FirstOrDefault(item => item.Id == tag.ConnectionId);
        if (connection is null)
        {
            connection = connections?.FirstOrDefault(item => item.Id == device?.ConnectionId);
        }

        // A blank name falls back to the tag Id, so the display name is never just whitespace
        // unless the Id is too.
        DisplayName = string.IsNullOrWhiteSpace(tag.Name) ? tag.Id : tag.Name.Trim();
        DeviceName = device?.Name ?? string.Empty;
        ConnectionName = connection?.Name ?? string.Empty;
        // Blank parts are skipped; for example, device "PLC1", no connection and name "Temp" give
        // "PLC1 / Temp".
        string objectPath = string.Join(" / ", new[] { DeviceName, ConnectionName, DisplayName }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        // The joined path can only be empty when every part was blank.
        if (string.IsNullOrWhiteSpace(objectPath))
        {
            objectPath = DisplayName;
        }

        // Tags that are not device tags show only their name, because device and connection do not
        // apply to them.
        if (SourceKind != DynamicBindingSourceKind.DeviceTag)
        {
            objectPath = DisplayName;
        }

        string folderPath = FolderPath(tag.FolderId, folders);
        if (folderPath.Length > 0)
        {
            // The folder chain is put in front of the path, for example "Line A / Pumps / PLC1 /
            // Temp".
            objectPath = folderPath + " / " + objectPath;
        }

        // With includeSourceGroup set, the source group name is added in front of the whole path.
        FullPath = includeSourceGroup
            ? DynamicBindingSourceFactory.GroupName(SourceKind) + " / " + objectPath
            : objectPath;
        ProtocolName = SourceKind != DynamicBindingSourceKind.DeviceTag
            ? DynamicBindingSourceFactory.ProviderName(SourceKind)
            : tag.Protocol switch
            {
                TagProtocol.ModbusTcp => "Modbus TCP",
                TagProtocol.OpcUa => "OPC UA",
                _ => tag.Protocol.ToString()
            };
        AddressSummary = SourceKind == DynamicBindingSourceKind.DeviceTag ? BuildAddressSummary(tag) : string.Empty;
        // The Modbus fields are filled whenever the protocol is Modbus TCP and the address parses,
        // whatever the source kind is. If parsing fails, ModbusFunction and ModbusEncoding keep
        // their empty initial values and ModbusAddress stays null.
        if (tag.Protocol == TagProtocol.ModbusTcp &&
            ModbusTagRangeGenerator.TryParseAddress(tag.Address, out string function, out int address, out string encoding))
        {
            // Function names that are not recognised are shown as they are rather than being
            // dropped.
            ModbusFunction = function switch
            {
                "coil" => "FC01 / 0x",
                "discrete-input" => "FC02 / 1x",
                "holding-register" => "FC03 / 4x",
                "input-register" => "FC04 / 3x",
                _ => function
            };
            ModbusAddress = address;
            ModbusEncoding = encoding;
        }

        OpcNodeId = tag.Protocol == TagProtocol.OpcUa ? tag.Address ?? string.Empty : string.Empty;
        // This must run last because the tooltip reads FullPath, ProtocolName and AddressSummary.
        ToolTip = BuildToolTip();
    }

    public TagDefinition Tag { get; }
    public DynamicBindingSourceKind SourceKind { get; }
    public string Id => Tag.Id;
    public string DisplayName { get; }
    public string DeviceName { get; }
    public string ConnectionName { get; }
    public string FullPath { get; }
    public string ProtocolName { get; }
    public string AddressSummary { get; }
    public int? ModbusAddress { get; }
    public string OpcNodeId { get; }
    public TagDataType DataType => Tag.DataType;
    public bool Writable => Tag.Writable;
    public bool Enabled => Tag.Enabled;
    /// <summary>
    /// Resolved through localization on every read, unlike the fixed access text in the tooltip.
    /// </summary>
    public string AccessName => LocalizationService.Get(Tag.Writable ? "AccessReadWrite" : "AccessReadOnly");
    public string Unit => Tag.Unit;
    public double Scale => Tag.Scale;
    public double Offset => Tag.Offset;
    public int PollIntervalMs => Tag.PollIntervalMs;
    public ModbusByteOrder ByteOrder => Tag.ByteOrder;
    public ModbusWordOrder WordOrder => Tag.WordOrder;
    public TagSourceStatus SourceStatus => Tag.SourceStatus;
    public string ToolTip { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds the path by walking ParentId links upward and inserting each name at the front, so
    /// the root comes first; for example, folder B with parent A gives "A / B". The walk stops at a
    /// folder that is missing or outside the Tags area, at a repeated Id (a cycle), or after 64
    /// levels. It returns an empty string when the list is null or folderId is empty.
    /// </summary>
    internal static string FolderPath(string? folderId, IReadOnlyList<ProjectFolderDefinition>? folders)
    {
        if (folders is null) return "";
        var parts = new List<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        while (!string.IsNullOrEmpty(folderId) && visited.Add(folderId) && parts.Count < 64)
        {
            var folder = folders.FirstOrDefault(item => item.Id == folderId && item.Area == ProjectFolderArea.Tags);
            if (folder is null) break;
            parts.Insert(0, folder.Name);
            folderId = folder.ParentId;
        }
        return string.Join(" / ", parts);
    }

    /// <summary>
    /// These stay empty for tags that are not Modbus, or when the Modbus address does not parse.
    /// </summary>
    public string? ModbusFunction { get; } = string.Empty;
    public string? ModbusEncoding { get; } = string.Empty;

    public string? PreviewDecodedValue { get; private set; } = string.Empty;
    public string PreviewValue { get; private set; } = string.Empty;
    public string PreviewRawWords { get; private set; } = string.Empty;
    public string PreviewQuality { get; private set; } = string.Empty;
    public string PreviewTimestamp { get; private set; } = string.Empty;
    public string PreviewError { get; private set; } = string.Empty;

    /// <summary>
    /// Clears the previous sample so stale values are not shown while a new read is in progress.
    /// Quality shows the localized pending text.
    /// </summary>
    public void MarkPreviewPending()
    {
        PreviewValue = PreviewRawWords = PreviewTimestamp = PreviewError = string.Empty;
        PreviewDecodedValue = PreviewValue;
        PreviewQuality = LocalizationService.Get("PreviewQualityPending");
        NotifyPreviewChanged();
    }

    public void SetPreview(RuntimeTagState state)
    {
        PreviewDecodedValue = state.DecodedDisplayValue;
        PreviewValue = state.DisplayValue;
        // Raw value and hex are joined, with blank ones skipped, so an empty sample gives an empty
        // string rather than " / ".
        PreviewRawWords = string.Join(" / ", new[] { state.RawValue, state.RawHex }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        // Forced values add a localized note naming the user who forced them.
        PreviewQuality = state.IsForced
            ? LocalizationService.Get($"OnlineQuality{state.Quality}") + " · " + LocalizationService.Get("ForcedByFormat", state.ForceUser ?? string.Empty)
            : LocalizationService.Get($"OnlineQuality{state.Quality}");
        // The UTC time is converted to local time and shown to the millisecond.
        PreviewTimestamp = state.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff");
        // The runtime error, source error and last write message are combined, with blank ones
        // skipped.
        PreviewError = string.Join(" · ", new[] { state.Error, state.SourceError, state.LastWrite?.Message }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        NotifyPreviewChanged();
    }

    /// <summary>
    /// Probe results carry no forced state and only one error, so those parts are simpler than in
    /// the runtime-state overload.
    /// </summary>
    public void SetPreview(RuntimeTagProbeResult sample)
    {
        PreviewDecodedValue = sample.DecodedDisplayValue;
        PreviewValue = sample.EngineeringDisplayValue;
        PreviewRawWords = string.Join(" / ", new[] { sample.RawValue, sample.RawHex }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        PreviewQuality = LocalizationService.Get($"OnlineQuality{sample.Quality}");
        PreviewTimestamp = sample.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff");
        PreviewError = sample.Error ?? string.Empty;
        NotifyPreviewChanged();
    }

    /// <summary>
    /// Clears every value field and marks the quality as bad, so only the error text remains
    /// visible.
    /// </summary>
    public void SetPreviewError(string error)
    {
        PreviewRawWords = PreviewTimestamp = string.Empty;
        PreviewValue = PreviewDecodedValue = string.Empty;
        PreviewQuality = LocalizationService.Get("PreviewQualityBad");
        PreviewError = error;
        NotifyPreviewChanged();
    }

    /// <summary>
    /// A blank filter matches every tag. Otherwise the tag matches when any listed field contains
    /// the filter, ignoring case under the current culture. Null fields count as no match because
    /// of the ?. == true check.
    /// </summary>
    public bool Matches(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        return new[]
        {
            DisplayName,
            FullPath,
            Id,
            Tag.Description,
            Tag.Unit,
            ProtocolName,
            Tag.Address,
            AddressSummary,
            DeviceName,
            ConnectionName,
            ModbusFunction,
            ModbusAddress?.ToString(),
            ModbusEncoding,
            OpcNodeId,
            Tag.OpcBrowsePath
        }.Any(value => value?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    /// <summary>
    /// The first four lines are always present. Address, unit and description lines are added only
    /// when they are not blank, and the Id is always the last line.
    /// </summary>
    private string BuildToolTip()
    {
        string access = Writable ? "Чтение / запись" : "Только чтение";
        var lines = new List<string>
        {
            FullPath,
            $"Протокол: {ProtocolName}",
            $"Тип: {DataType}",
            $"Доступ: {access}"
        };

        if (!string.IsNullOrWhiteSpace(AddressSummary))
        {
            lines.Add($"Адрес: {AddressSummary}");
        }

        if (!string.IsNullOrWhiteSpace(Tag.Unit))
        {
            lines.Add($"Единица: {Tag.Unit}");
        }

        if (!string.IsNullOrWhiteSpace(Tag.Description))
        {
            lines.Add(Tag.Description);
        }

        lines.Add($"Технический ID: {Id}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The preview setters do not raise events themselves, so this raises one event for each of the
    /// six properties after a batch of assignments.
    /// </summary>
    private void NotifyPreviewChanged()
    {
        OnPropertyChanged(nameof(PreviewDecodedValue));
        OnPropertyChanged(nameof(PreviewValue));
        OnPropertyChanged(nameof(PreviewRawWords));
        OnPropertyChanged(nameof(PreviewQuality));
        OnPropertyChanged(nameof(PreviewTimestamp));
        OnPropertyChanged(nameof(PreviewError));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Non-Modbus addresses are returned unchanged. For Modbus,
    /// "1/holding-register/100?encoding=float32" gives "FC03, 100, float32", taken from the last
    /// two path segments and the encoding query value.
    /// </summary>
    private static string BuildAddressSummary(TagDefinition tag)
    {
        if (string.IsNullOrWhiteSpace(tag.Address))
        {
            return string.Empty;
        }

        if (tag.Protocol != TagProtocol.ModbusTcp)
        {
            return tag.Address;
        }

        // Splitting into at most two pieces keeps any further '?' inside the query part.
        var parts = tag.Address.Split('?', 2);
        string[] segments = parts[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An address with fewer than two segments cannot supply both a function and an offset, so
        // it is shown as is.
        if (segments.Length < 2)
        {
            return tag.Address;
        }

        string function = segments[^2] switch
        {
            "coil" => "FC01",
            "discrete-input" => "FC02",
            "holding-register" => "FC03",
            "input-register" => "FC04",
            _ => segments[^2]
        };
        // Only the first "encoding=" key is used; it is matched ignoring case, and its value is
        // everything after the first '='.
        string? encoding = parts.Length == 2
            ? parts[1].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(part => part.StartsWith("encoding=", StringComparison.OrdinalIgnoreCase))
                ?.Split('=', 2)
                .ElementAtOrDefault(1)
            : null;

        return !string.IsNullOrWhiteSpace(encoding)
            ? $"{function}, {segments[^1]}, {encoding}"
            : $"{function}, {segments[^1]}";
    }
}
