/*
 * Mutable description of one tag, with addressing for its source: protocol, address, Modbus byte
 * and word order, and OPC namespace and browse fields. Only the constructor validates, requiring a
 * non-blank id; the setters accept any value.
 */
namespace DrareTor.ProjectModel;

public sealed class TagDefinition
{
    public TagDefinition(string id, TagDataType dataType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id, nameof(id));
        Id = id;
        DataType = dataType;
    }

    public string Id { get; set; }
    public string? FolderId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? ConnectionId { get; set; }
    public string Description { get; set; } = string.Empty;
    public TagDataType DataType { get; set; }
    public TagProtocol Protocol { get; set; }
    public string? Address { get; set; }
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// Offset defaults to 0 and Scale to 1, and a new tag is polled every 1000 milliseconds and
    /// starts enabled.
    /// </summary>
    public double Offset { get; set; } = 0;
    public int PollIntervalMs { get; set; } = 1000;
    public bool Enabled { get; set; } = true;
    public string? TestValue { get; set; }
    public bool Writable { get; set; }
    public double? LowAlarm { get; set; }
    public double? HighAlarm { get; set; }
    public ModbusByteOrder ByteOrder { get; set; }
    public ModbusWordOrder WordOrder { get; set; }
    public double Scale { get; set; } = 1;
    public string? OpcNamespaceUri { get; set; }
    public string? OpcBrowsePath { get; set; }
    public string? OpcSourceName { get; set; }
    public string? OpcSourceDataType { get; set; }
    /// <summary>
    /// The nullable bool keeps an unknown writability distinct from false.
    /// </summary>
    public bool? OpcSourceWritable { get; set; }
    public TagSourceStatus SourceStatus { get; set; }
    public DateTimeOffset? LastSourceCheckUtc { get; set; }
}
