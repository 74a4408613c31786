/*
 * Holds the Runtime process's diagnostics answer as an immutable record filled by
 * System.Text.Json. The JsonPropertyName attributes map keys such as project, hash, privateBytes
 * or tagValueCount onto differently named properties. The other properties bind under their own
 * names as the serializer options decide. StorageLevel is read through StorageLevelTextConverter
 * instead of the default string handling.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Studio.Services;

/// <summary>The Runtime's <c>/api/diagnostics/runtime</c> answer, as the Agent passes it through.</summary>
public sealed record RuntimeProcessDiagnostics
{
    /// <summary>
    /// Starts empty rather than null, so an answer without a status still gives a usable string.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("project")]
    public string? ProjectId { get; init; }

    [JsonPropertyName("hash")]
    public string? ContentSha256 { get; init; }

    public int ProcessId { get; init; }

    public DateTimeOffset? StartedUtc { get; init; }

    public long UptimeSeconds { get; init; }

    [JsonPropertyName("version")]
    public string? RuntimeVersion { get; init; }

    public string? OperatingSystem { get; init; }

    [JsonPropertyName("processArchitecture")]
    public string? Architecture { get; init; }

    public int ProcessorCount { get; init; }

    public int ThreadCount { get; init; }

    public long WorkingSetBytes { get; init; }

    [JsonPropertyName("privateBytes")]
    public long PrivateMemoryBytes { get; init; }

    [JsonPropertyName("managedBytes")]
    public long ManagedHeapBytes { get; init; }

    [JsonPropertyName("commandQueueLength")]
    public int CommandQueueDepth { get; init; }

    [JsonPropertyName("tagValueCount")]
    public int DeviceTagCount { get; init; }

    /// <summary>
    /// Nullable, so an answer that omits liveValueSubscribers stays null and can be told apart from
    /// a real count of zero.
    /// </summary>
    [JsonPropertyName("liveValueSubscribers")]
    public int? ValueSubscribers { get; init; }

    public RuntimeStorageDiagnostics? Storage { get; init; }

    [JsonConverter(typeof(StorageLevelTextConverter))]
    public string? StorageLevel { get; init; }

    [JsonPropertyName("storagePolicy")]
    public RuntimeStoragePolicy? Policy { get; init; }

    /// <summary>
    /// Defaults to an empty list, so an answer without a protocols key leaves nothing null to
    /// check.
    /// </summary>
    public IReadOnlyList<RuntimeProtocolDiagnostics> Protocols { get; init; } = [];
}
