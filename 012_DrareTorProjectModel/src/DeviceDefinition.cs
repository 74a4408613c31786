/*
 * Plain data for one field device: the constructor rejects a blank id or name, and the connection
 * link, host, unit id (default 1) and poll interval (default 1000 ms) can be set afterwards.
 */
namespace DrareTor.ProjectModel;

/// <summary>A field device (PLC, controller, server) reached through a connection.</summary>
public sealed class DeviceDefinition
{
    public DeviceDefinition(string id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string? ConnectionId { get; set; }
    public string Host { get; set; } = string.Empty;
    public int UnitId { get; set; } = 1;
    public int DefaultPollIntervalMs { get; set; } = 1000;
}
