using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Studio.Services;

/// <summary>Tag diagnostics of the Studio: the descriptors its read-once tag probes run on.</summary>
public static partial class RuntimeTagDiagnosticService
{
    /// <summary>
    /// The descriptor a Modbus TCP probe reads <paramref name="tag"/> with: the address in the
    /// <c>modbus-tcp://host:port/unit/register?byteOrder=..&amp;wordOrder=..</c> form the project compiler writes.
    /// </summary>
    public static RuntimeTagDescriptor CreateModbusProbeDescriptor(DeviceDefinition device, ConnectionDefinition connection, TagDefinition tag)
    {
        var register = tag.Address?.TrimStart('/') ?? string.Empty;
        if (register.Length > 0)
        {
            var separator = register.Contains('?', StringComparison.Ordinal) ? '&' : '?';
            register += $"{separator}byteOrder={(tag.ByteOrder is ModbusByteOrder.LittleEndian ? "little" : "big")}&wordOrder={(tag.WordOrder is ModbusWordOrder.LowWordFirst ? "low" : "high")}";
        }

        return new RuntimeTagDescriptor(
            tag.Id,
            tag.DataType,
            tag.Unit,
            $"modbus-tcp://{device.Host}:{connection.Port}/{connection.UnitId}/{register}",
            tag.TestValue,
            tag.Writable,
            tag.LowAlarm,
            tag.HighAlarm,
            TagProtocol.ModbusTcp,
            tag.PollIntervalMs,
            tag.Enabled,
            tag.Scale,
            tag.Offset,
            tag.DeviceId,
            tag.Name,
            tag.Description,
            connection.Id);
    }
}
