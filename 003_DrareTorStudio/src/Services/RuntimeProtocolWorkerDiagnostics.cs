/*
 * Describes one protocol polling worker as an immutable record. The string members start empty
 * rather than null, while the last-cycle and error members stay null when the answer omits them.
 */
namespace DrareTor.Studio.Services;

/// <summary>One outbound polling worker of a protocol, as the Runtime reports it.</summary>
public sealed record RuntimeProtocolWorkerDiagnostics
{
    public string Id { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public int TagCount { get; init; }
    public int BatchCount { get; init; }
    public int MonitoredItemCount { get; init; }
    public long ReconnectCount { get; init; }
    public DateTimeOffset? LastCycleUtc { get; init; }
    public TimeSpan? LastCycleDuration { get; init; }
    public string? LastError { get; init; }
}
