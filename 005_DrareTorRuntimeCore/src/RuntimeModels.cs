/*
 * Holds immutable result types for runtime tags: a snapshot of total, good, bad and forced tag
 * counts, and the outcome of a tag write. Write outcomes are built through three factory methods,
 * each of which fixes Success, Error and FailureKind together, so callers can tell which outcome
 * occurred.
 */
namespace DrareTor.Runtime.Core;

/// <summary>
/// Point-in-time runtime tag counters.
/// </summary>
public sealed record RuntimeTagCounters(int Total, int Good, int Bad, int Forced);

/// <summary>
/// Result of a runtime tag write.
/// </summary>
public sealed record TagWriteResult(
    bool Success,
    TagSample? Sample,
    string? Error,
    DrareTor.ProjectModel.ValueConversionFailure? ConversionFailure = null,
    CommandFailureKind FailureKind = CommandFailureKind.None,
    string? RawValue = null,
    string? RawHex = null,
    string? WrittenRaw = null,
    DateTimeOffset? DeviceTimestampUtc = null)
{
    /// <summary>
    /// Builds a failed write with no sample, raw data or device timestamp; FailureKind stays None
    /// unless the caller passes one, so Success false can pair with FailureKind None.
    /// </summary>
    public static TagWriteResult Rejected(
        string error,
        DrareTor.ProjectModel.ValueConversionFailure? conversionFailure = null,
        CommandFailureKind failureKind = CommandFailureKind.None) => new(
            Success: false,
            Sample: null,
            Error: error,
            ConversionFailure: conversionFailure,
            FailureKind: failureKind);

    /// <summary>
    /// Builds a successful write: Error is null, FailureKind is None and ConversionFailure is left
    /// at its null default.
    /// </summary>
    public static TagWriteResult Accepted(
        TagSample sample,
        string? rawValue = null,
        string? rawHex = null,
        string? writtenRaw = null,
        DateTimeOffset? deviceTimestampUtc = null)
        => new(
            Success: true,
            Sample: sample,
            Error: null,
            FailureKind: CommandFailureKind.None,
            RawValue: rawValue,
            RawHex: rawHex,
            WrittenRaw: writtenRaw,
            DeviceTimestampUtc: deviceTimestampUtc);

    /// <summary>
    /// Builds a failed write that, unlike Rejected, can still carry the sample, the read-back raw
    /// values and WrittenRaw; FailureKind is always ReadbackMismatch and ConversionFailure is null.
    /// </summary>
    public static TagWriteResult ReadbackMismatch(
        string error,
        TagSample? sample = null,
        string? rawValue = null,
        string? rawHex = null,
        string? writtenRaw = null,
        DateTimeOffset? deviceTimestampUtc = null)
        => new(
            Success: false,
            Sample: sample,
            Error: error,
            ConversionFailure: null,
            FailureKind: CommandFailureKind.ReadbackMismatch,
            RawValue: rawValue,
            RawHex: rawHex,
            WrittenRaw: writtenRaw,
            DeviceTimestampUtc: deviceTimestampUtc);
}
