/*
 * Immutable, init-only snapshot of one protocol's counters, last cycle time, last error and
 * per-worker details. Protocol defaults to an empty string and Workers to an empty array, so
 * neither starts out null.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services;

public sealed record RuntimeProtocolDiagnostics
{
    public string Protocol { get; init; } = string.Empty;
    public int WorkerCount { get; init; }
    public int TagCount { get; init; }
    public int MonitoredItemCount { get; init; }
    public long ReconnectCount { get; init; }
    public DateTimeOffset? LastCycleUtc { get; init; }
    public string? LastError { get; init; }
    public IReadOnlyList<RuntimeProtocolWorkerDiagnostics> Workers { get; init; } = Array.Empty<RuntimeProtocolWorkerDiagnostics>();
}
