/*
 * Holds one protocol channel's settings. The constructor requires a non-blank id and name, and
 * every other setting starts at a default that can be changed afterwards.
 */
namespace DrareTor.ProjectModel;

/// <summary>A protocol channel through which the runtime reaches one or more devices.</summary>
public sealed class ConnectionDefinition
{
    public ConnectionDefinition(string id, string name, TagProtocol protocol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name;
        Protocol = protocol;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public TagProtocol Protocol { get; set; }
    public string? DeviceId { get; set; }
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 502 is the registered Modbus TCP port, and unit id 1 is a common Modbus unit address.
    /// </summary>
    public int Port { get; set; } = 502;
    public int UnitId { get; set; } = 1;
    public string? EndpointUrl { get; set; }
    public bool UseSecurity { get; set; }
    /// <summary>
    /// Timing values are in milliseconds: 3 s for connecting and for each request, a 1 s default
    /// poll, 5 s between reconnects, plus 3 retries.
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 3000;
    public int RequestTimeoutMs { get; set; } = 3000;
    public int DefaultPollIntervalMs { get; set; } = 1000;
    public int RetryCount { get; set; } = 3;
    public int ReconnectDelayMs { get; set; } = 5000;
}
