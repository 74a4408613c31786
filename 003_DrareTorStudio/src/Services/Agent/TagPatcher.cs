using System.Globalization;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// A set of field changes to apply to one tag.
///
/// The fields the caller did not name are left alone, so a tag can be fixed
/// one property at a time without restating the rest of it.
/// </summary>
public sealed record AgentTagPatch(string TagId, IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>Whether the patch names a field at all.</summary>
    public bool Has(string field) => Fields.ContainsKey(field);

    public string? Value(string field) => Fields.TryGetValue(field, out var value) ? value : null;

    /// <summary>The names supplied, for the audit record and the response.</summary>
    public IReadOnlyList<string> ChangedFields => Fields.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
}

/// <summary>
/// Writes a <see cref="AgentTagPatch"/> onto a <see cref="TagDefinition"/>.
///
/// A static class with no project awareness, so the mapping is testable on its
/// own without a tree or a change set.
/// </summary>
public static class TagPatchWriter
{
    /// <summary>
    /// The fields a patch may name. Anything else is refused rather than
    /// ignored, so an agent that mistypes a name is told rather than left to
    /// read back an unchanged tag and assume the write failed.
    /// </summary>
    public static readonly string[] KnownFields =
    {
        "name", "description", "unit", "dataType", "address", "protocol",
        "scale", "offset", "writable", "testValue", "lowAlarm", "highAlarm",
        "pollIntervalMs", "enabled", "byteOrder", "wordOrder",
        // The identity fields.
        "deviceId", "connectionId", "folderId",
    };

    /// <returns>false, with <paramref name="error"/> set, when the patch names
    /// a field this API does not change or states a value that will not read
    /// back as that field.</returns>
    public static bool Apply(TagDefinition tag, AgentTagPatch patch, out string error)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(patch);
        error = string.Empty;

        foreach (var field in patch.Fields.Keys)
            if (!KnownFields.Contains(field, StringComparer.Ordinal))
            {
                error = $"'{field}' is not a tag field this API changes.";
                return false;
            }

        if (patch.Has("name")) tag.Name = patch.Value("name") ?? string.Empty;
        if (patch.Has("description")) tag.Description = patch.Value("description") ?? string.Empty;
        if (patch.Has("unit")) tag.Unit = patch.Value("unit") ?? string.Empty;
        // Identity. An empty value clears the link rather than writing "".
        if (patch.Has("deviceId")) tag.DeviceId = Blank(patch.Value("deviceId"));
        if (patch.Has("connectionId")) tag.ConnectionId = Blank(patch.Value("connectionId"));
        if (patch.Has("folderId")) tag.FolderId = Blank(patch.Value("folderId"));

        if (patch.Has("dataType"))
        {
            if (!TryDataType(patch.Value("dataType"), out var dataType))
            {
                error = $"'{patch.Value("dataType")}' is not a tag data type.";
                return false;
            }

            tag.DataType = dataType;
        }

        if (patch.Has("protocol"))
        {
            if (!TryProtocol(patch.Value("protocol"), out var protocol))
            {
                error = $"'{patch.Value("protocol")}' is not a tag protocol.";
                return false;
            }

            tag.Protocol = protocol;
        }

        if (patch.Has("byteOrder"))
        {
            if (!Enum.TryParse(patch.Value("byteOrder"), ignoreCase: true, out ModbusByteOrder byteOrder) || !Enum.IsDefined(byteOrder))
            {
                error = $"'{patch.Value("byteOrder")}' is not a byte order.";
                return false;
            }

            tag.ByteOrder = byteOrder;
        }

        if (patch.Has("wordOrder"))
        {
            if (!Enum.TryParse(patch.Value("wordOrder"), ignoreCase: true, out ModbusWordOrder wordOrder) || !Enum.IsDefined(wordOrder))
            {
                error = $"'{patch.Value("wordOrder")}' is not a word order.";
                return false;
            }

            tag.WordOrder = wordOrder;
        }

        if (patch.Has("address")) tag.Address = Blank(patch.Value("address"));
        if (patch.Has("testValue")) tag.TestValue = Blank(patch.Value("testValue"));

        if (patch.Has("scale"))
        {
            if (!TryNumber(patch.Value("scale"), out var scale, "scale", out error)) return false;
            tag.Scale = scale;
        }

        if (patch.Has("offset"))
        {
            if (!TryNumber(patch.Value("offset"), out var offset, "offset", out error)) return false;
            tag.Offset = offset;
        }

        if (patch.Has("lowAlarm"))
        {
            tag.LowAlarm = OptionalNumber(patch.Value("lowAlarm"), "lowAlarm", ref error);
            if (error.Length > 0) return false;
        }

        if (patch.Has("highAlarm"))
        {
            tag.HighAlarm = OptionalNumber(patch.Value("highAlarm"), "highAlarm", ref error);
            if (error.Length > 0) return false;
        }

        if (patch.Has("writable"))
        {
            if (!TryBool(patch.Value("writable"), out var writable))
            {
                error = "writable must be true or false.";
                return false;
            }

            tag.Writable = writable;
        }

        if (patch.Has("enabled"))
        {
            if (!TryBool(patch.Value("enabled"), out var enabled))
            {
                error = "enabled must be true or false.";
                return false;
            }

            tag.Enabled = enabled;
        }

        if (patch.Has("pollIntervalMs"))
        {
            if (!int.TryParse(patch.Value("pollIntervalMs"), out var poll) || poll < 0)
            {
                error = "pollIntervalMs must be a whole number of milliseconds.";
                return false;
            }

            tag.PollIntervalMs = poll;
        }

        return true;
    }

    // An empty value on a link field clears it rather than writing "".
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    private static bool TryDataType(string? value, out TagDataType dataType)
    {
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "bool" or "boolean":
                dataType = TagDataType.Boolean;
                return true;
            case "integer" or "int" or "int32":
                dataType = TagDataType.Integer;
                return true;
            case "text" or "string":
                dataType = TagDataType.String;
                return true;
            case "real" or "float" or "double":
                dataType = TagDataType.Double;
                return true;
            default:
                dataType = TagDataType.Double;
                return false;
        }
    }

    private static bool TryProtocol(string? value, out TagProtocol protocol)
    {
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "simulator" or "internal" or "local":
                protocol = TagProtocol.Simulator;
                return true;
            case "modbustcp" or "modbus" or "modbus-tcp":
                protocol = TagProtocol.ModbusTcp;
                return true;
            case "opcua-tcp" or "opcua" or "opc-ua":
                protocol = TagProtocol.OpcUa;
                return true;
            default:
                protocol = TagProtocol.Simulator;
                return false;
        }
    }

    private static bool TryNumber(string? value, out double number, string field, out string error)
    {
        error = string.Empty;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            return true;

        error = $"{field} must be a number.";
        return false;
    }

    private static bool TryBool(string? value, out bool flag)
        => bool.TryParse(value, out flag);

    // An empty value clears the limit.
    private static double? OptionalNumber(string? value, string field, ref string error)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number;

        error = $"{field} must be a number, or empty to clear it.";
        return null;
    }
}
