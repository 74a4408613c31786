using System.Globalization;

namespace DrareTor.Runtime.Core;

/// <summary>
/// One read of one tag descriptor straight from its device, outside the tag engine: the engineering value,
/// the value as decoded from the wire before scaling, and the raw words it came from.
/// </summary>
public sealed record RuntimeTagProbeResult(
    bool Success,
    string? TagId,
    TagQuality Quality,
    DateTimeOffset TimestampUtc,
    object? Value = null,
    object? DecodedValue = null,
    string? RawValue = null,
    string? RawHex = null,
    string? Error = null)
{
    public string EngineeringDisplayValue => Display(Value);

    public string DecodedDisplayValue => Display(DecodedValue);

    /// <summary>A probe that was refused before any device was asked, with the reason.</summary>
    public static RuntimeTagProbeResult Rejected(string error, string? tagId = null) =>
        new(false, tagId, TagQuality.Bad, DateTimeOffset.UtcNow, Error: error);

    private static string Display(object? value) => value switch
    {
        null => string.Empty,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}
