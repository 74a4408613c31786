using System.Text.Json.Serialization;

namespace DrareTor.Runtime.Core;

/// <summary>
/// One published value of the merged value space: a device tag, an HMI variable or a system variable,
/// stamped with the publication sequence that produced it.
/// </summary>
public sealed record RuntimeValue(
    RuntimeValueKind Kind,
    string Id,
    object? Value,
    string DisplayValue,
    TagQuality Quality,
    DateTimeOffset TimestampUtc,
    long Sequence,
    bool IsForced = false,
    string? Error = null)
{
    /// <summary>The value already serialized for the live streams, so each subscriber does not serialize it again.</summary>
    [JsonIgnore]
    public string? StreamJson { get; init; }
}
