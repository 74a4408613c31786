namespace DrareTor.Runtime.Core;

/// <summary>
/// What the online views show for one tag: the effective value, the device's raw and decoded reading,
/// whether a force holds it, and the last write.
/// </summary>
public sealed record RuntimeTagState(
    string TagId,
    object? Value,
    string DisplayValue,
    string? DecodedDisplayValue,
    string? RawValue,
    string? RawHex,
    TagQuality Quality,
    bool IsForced,
    string? ForceUser,
    DateTimeOffset TimestampUtc,
    string? Error,
    string? SourceError,
    TagWriteStatus? LastWrite);
