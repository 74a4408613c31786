namespace DrareTor.Runtime.Core;

/// <summary>
/// Platform-independent scheduler settings for polled protocol drivers.
/// </summary>
public sealed record RuntimeProtocolSchedulerOptions
{
    /// <summary>Maximum one Modbus read-register block. Modbus defines 125 holding or input registers per request.</summary>
    public const int DefaultModbusRegisterBlockSize = 125;

    /// <summary>Maximum one Modbus read-bit block. Modbus defines 2000 coils or discrete inputs per request.</summary>
    public const int DefaultModbusBitBlockSize = 2000;

    /// <summary>Maximum tags read or written in one OPC UA service call where the profile permits batching.</summary>
    public const int DefaultOpcUaBatchSize = 1000;

    /// <summary>Fixed delay after a disconnect so a worker never hot-spins against an unavailable peer.</summary>
    public const int DefaultOpcUaReconnectDelayMs = 1000;

    /// <summary>Maximum number of registers read in one Modbus register request.</summary>
    public int ModbusMaxRegisterBlockSize { get; init; } = DefaultModbusRegisterBlockSize;

    /// <summary>Maximum number of bits read in one Modbus coil/discrete request.</summary>
    public int ModbusMaxBitBlockSize { get; init; } = DefaultModbusBitBlockSize;

    /// <summary>Maximum OPC UA values handled in one Read or Write service call.</summary>
    public int OpcUaMaxBatchSize { get; init; } = DefaultOpcUaBatchSize;

    /// <summary>Delay before reconnecting after an unexpected peer failure.</summary>
    public int OpcUaReconnectDelayMs { get; init; } = DefaultOpcUaReconnectDelayMs;

    internal RuntimeProtocolSchedulerOptions Validate()
    {
        if (ModbusMaxRegisterBlockSize is <= 0 or > DefaultModbusRegisterBlockSize)
            throw new ArgumentOutOfRangeException(nameof(ModbusMaxRegisterBlockSize), "A Modbus register block must contain 1 to 125 registers.");
        if (ModbusMaxBitBlockSize is <= 0 or > DefaultModbusBitBlockSize)
            throw new ArgumentOutOfRangeException(nameof(ModbusMaxBitBlockSize), "A Modbus bit block must contain 1 to 2000 bits.");
        if (OpcUaMaxBatchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(OpcUaMaxBatchSize), "OPC UA batch size must be positive.");
        if (OpcUaReconnectDelayMs is < 10 or > 60_000)
            throw new ArgumentOutOfRangeException(nameof(OpcUaReconnectDelayMs), "OPC UA reconnect delay must be between 10 and 60000 ms.");
        return this;
    }
}

/// <summary>Immutable diagnostics for one outbound polling worker. A null instant means the worker has not produced that observation.</summary>
public sealed record ProtocolWorkerDiagnostics(string Id, string Endpoint, string Mode, int TagCount, int BatchCount,
    int MonitoredItemCount, long ReconnectCount, DateTimeOffset? LastCycleUtc, TimeSpan? LastCycleDuration, string? LastError);

/// <summary>Immutable diagnostics for all workers of a protocol. LastCycleUtc is the newest successful observation.</summary>
public sealed record ProtocolSchedulerDiagnostics(string Protocol, int WorkerCount, int TagCount, int MonitoredItemCount,
    long ReconnectCount, DateTimeOffset? LastCycleUtc, string? LastError, IReadOnlyList<ProtocolWorkerDiagnostics> Workers);

internal sealed class ProtocolWorkerDiagnosticState
{
    public ProtocolWorkerDiagnosticState(string id, string endpoint, string mode, int tagCount, int batchCount,
        int monitoredItemCount = 0)
    {
        Id = id; Endpoint = endpoint; Mode = mode; TagCount = tagCount; BatchCount = batchCount;
        MonitoredItemCount = monitoredItemCount;
    }

    public string Id { get; }
    public string Endpoint { get; }
    public string Mode { get; set; }
    public int TagCount { get; }
    public int BatchCount { get; }
    public int MonitoredItemCount { get; set; }
    public long ReconnectCount { get; set; }
    public DateTimeOffset? LastCycleUtc { get; set; }
    public TimeSpan? LastCycleDuration { get; set; }
    public string? LastError { get; set; }

    public ProtocolWorkerDiagnostics Snapshot() =>
        new(Id, Endpoint, Mode, TagCount, BatchCount, MonitoredItemCount, ReconnectCount, LastCycleUtc, LastCycleDuration, LastError);
}
