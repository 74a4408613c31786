/*
 * Rewrites tags whose address still carries a full endpoint into tags that point at a device and a
 * connection. Only tags with no device id and a non-blank address are looked at. Modbus TCP
 * addresses yield host, port and unit id; OPC UA addresses are split at the first '|'. An existing
 * matching connection is reused; otherwise a device and a connection are created with ids hashed
 * from the endpoint, so later tags of the same endpoint find and share them. Tags in neither form
 * keep their address unchanged.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>
/// Moves projects from absolute tag addresses (schema 0.3) to the engineering model of
/// devices and protocol channels (schema 0.4).
/// </summary>
public static class ProjectEngineeringMigration
{
    /// <summary>
    /// Gives each tag without a device whose address is absolute (<c>modbus-tcp://host:port/unit/rest</c>
    /// or <c>opc.tcp://endpoint|node</c>) a device and a connection, shared by all tags of one endpoint,
    /// and leaves the tag with the address relative to that device (<c>rest</c> or <c>node</c>).
    /// </summary>
    public static void UpgradeLegacyTagAddresses(MetaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        foreach (var tag in project.Tags.Where(tag => string.IsNullOrWhiteSpace(tag.DeviceId) && !string.IsNullOrWhiteSpace(tag.Address)))
        {
            var address = tag.Address!;
            if (tag.Protocol == TagProtocol.ModbusTcp
                && address.StartsWith("modbus-tcp://", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                var path = address[(address.IndexOf('/', "modbus-tcp://".Length) + 1)..];
                var slash = path.IndexOf('/');
                // Without a slash after the host, IndexOf gives -1, path becomes the whole
                // address, and its first slash lies inside "modbus-tcp:", which fails to parse as
                // an int; such a tag is skipped and keeps its absolute address.
                if (slash <= 0 || !int.TryParse(path[..slash], NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitId)) continue;
                // 502 is used when the address names no port.
                var port = uri.IsDefaultPort || uri.Port < 0 ? 502 : uri.Port;
                // A connection matches only on protocol, port, unit id and the host of its device.
                var connection = project.Connections.FirstOrDefault(item =>
                    item.Protocol == TagProtocol.ModbusTcp && item.Port == port && item.UnitId == unitId
                    && project.FindDevice(item.DeviceId ?? string.Empty)?.Host == uri.Host);
                if (connection is null)
                {
                    // The endpoint passed here is rebuilt with the resolved port, so addresses
                    // with and without ":502" give the same device id.
                    var device = AddDevice(project, uri.Host, unitId, $"modbus-tcp://{uri.Host}:{port}/{unitId}");
                    connection = AddConnection(project, device, TagProtocol.ModbusTcp);
                    connection.Port = port;
                    connection.UnitId = unitId;
                }
                tag.DeviceId = connection.DeviceId;
                tag.ConnectionId = connection.Id;
                // In the example above, the tag keeps "holding/1".
                tag.Address = path[(slash + 1)..];
            }
            else if (tag.Protocol == TagProtocol.OpcUa
                && address.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase)
                && address.IndexOf('|') is > 0 and var separator)
            {
                var endpoint = address[..separator];
                var connection = project.Connections.FirstOrDefault(item =>
                    item.Protocol == TagProtocol.OpcUa && string.Equals(item.EndpointUrl, endpoint, StringComparison.OrdinalIgnoreCase));
                if (connection is null)
                {
                    // An endpoint that does not parse as a URI becomes its own device host.
                    var host = Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri) ? endpointUri.Host : endpoint;
                    // OPC UA devices get unit id 1.
                    var device = AddDevice(project, host, 1, endpoint);
                    connection = AddConnection(project, device, TagProtocol.OpcUa);
                    connection.EndpointUrl = endpoint;
                }
                tag.DeviceId = connection.DeviceId;
                tag.ConnectionId = connection.Id;
                tag.Address = address[(separator + 1)..];
            }
        }
    }

    /// <summary>The same endpoint gives the same id on every build, so a migrated project builds the same package.</summary>
    private static string DerivedId(string prefix, string endpoint)
        => prefix + "_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint)))[..StableId.OpaqueLength];

    /// <summary>
    /// The host serves as both the device name and its Host.
    /// </summary>
    private static DeviceDefinition AddDevice(MetaProject project, string host, int unitId, string endpoint)
    {
        var device = new DeviceDefinition(DerivedId("device", endpoint), host)
        {
            Host = host,
            UnitId = unitId
        };
        project.Devices.Add(device);
        return device;
    }

    private static ConnectionDefinition AddConnection(MetaProject project, DeviceDefinition device, TagProtocol protocol)
    {
        // The connection id is hashed from the device id, so each created device gets exactly one
        // connection, and the device points back to it below.
        var connection = new ConnectionDefinition(
            DerivedId("connection", device.Id),
            device.Name + " " + protocol,
            protocol)
        {
            DeviceId = device.Id,
            Host = device.Host
        };
        device.ConnectionId = connection.Id;
        project.Connections.Add(connection);
        return connection;
    }
}
