/*
 * Runs read-only probes of single tags through one Modbus TCP driver owned by the session and
 * released by DisposeAsync. CreateDescriptor resolves a tag's device and connection to build a
 * probe descriptor. ReadAsync sends only Modbus TCP descriptors to the driver and rejects all
 * others with a localized message.
 */
using DrareTor.Runtime.Core;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Studio.Services;

/// <summary>One cancellable lifecycle for read-only Studio tag probes.</summary>
internal sealed class StudioModbusReadSession : IAsyncDisposable
{
    /// <summary>
    /// The driver is built over an empty tag engine; in this class it serves only ProbeAsync calls.
    /// </summary>
    private readonly ModbusTcpProtocolDriver _reader = new(new TagEngine([]));

    internal Task<DrareTor.Runtime.Core.RuntimeTagProbeResult> ReadAsync(RuntimeTagDescriptor descriptor, CancellationToken cancellationToken)
    {
        // A token that is already canceled throws before any probe or rejection is produced.
        cancellationToken.ThrowIfCancellationRequested();
        return descriptor.Protocol == DrareTor.ProjectModel.TagProtocol.ModbusTcp
            ? _reader.ProbeAsync(descriptor, cancellationToken)
            : Task.FromResult(RuntimeTagProbeResult.Rejected(LocalizationService.Get("TagPreviewNoModbus")));
    }

    internal static RuntimeTagDescriptor CreateDescriptor(
        TagDefinition tag,
        IReadOnlyList<DeviceDefinition> devices,
        IReadOnlyList<ConnectionDefinition> channels)
    {
        var device = devices.FirstOrDefault(item => item.Id == tag.DeviceId);
        // An explicit ConnectionId takes precedence. Without one, the device's own connection is
        // used, then any connection bound to that device with the tag's protocol. With no device
        // and no ConnectionId, connection is null.
        var connection = string.IsNullOrWhiteSpace(tag.ConnectionId)
            ? device is null
                ? null
                : channels.FirstOrDefault(item => item.Id == device.ConnectionId) ??
                  channels.FirstOrDefault(item => item.DeviceId == device.Id && item.Protocol == tag.Protocol)
            : channels.FirstOrDefault(item => item.Id == tag.ConnectionId);
        // The Modbus probe descriptor requires both a device and a connection.
        if (device is not null && connection?.Protocol == DrareTor.ProjectModel.TagProtocol.ModbusTcp)
        {
            return RuntimeTagDiagnosticService.CreateModbusProbeDescriptor(device, connection, tag);
        }

        // Fallback: fields are copied from the tag, and the protocol comes from the resolved
        // connection only when a device was found.
        return new RuntimeTagDescriptor(
            tag.Id,
            tag.DataType,
            tag.Unit,
            tag.Address,
            tag.TestValue,
            tag.Writable,
            tag.LowAlarm,
            tag.HighAlarm,
            device is null ? tag.Protocol : connection?.Protocol ?? tag.Protocol,
            tag.PollIntervalMs,
            tag.Enabled,
            tag.Scale,
            tag.Offset,
            tag.DeviceId,
            tag.Name,
            tag.Description,
            tag.ConnectionId);
    }

    public ValueTask DisposeAsync() => _reader.DisposeAsync();
}
