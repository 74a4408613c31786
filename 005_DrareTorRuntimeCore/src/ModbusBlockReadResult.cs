namespace DrareTor.Runtime.Core;

/// <summary>Raw bytes returned by a coalesced block read, along with the moment the PLC replied.</summary>
public sealed record ModbusBlockReadResult(byte[] RawData, DateTimeOffset TimestampUtc);
