using System.Globalization;
using System.Text.Json.Serialization;
using DrareTor.ProjectModel;

namespace DrareTor.Runtime.Core;

/// <summary>An authenticated force on a tag, and what it is waiting to displace.</summary>
public sealed record TagForceState
{
    public string TagId { get; init; }

    /// <summary>What the tag is held at while this is in force.</summary>
    public object? Value { get; init; }

    /// <summary>
    /// The recorded audit name; the authenticated principal remains bound to the mutation record.
    /// </summary>
    public string User { get; init; }
    public DateTimeOffset AppliedUtc { get; init; }

    /// <summary>
    /// When this force lapses and the tag returns to being driven by the logic. Null means until explicitly
    /// cleared — which is a position someone has to consciously take, not a default.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public DrareTor.Security.SecurityPrincipal? Actor { get; init; }
    public string? OperationId { get; init; }

    public TagForceState(string TagId, object? Value, string User, DateTimeOffset AppliedUtc, DateTimeOffset? ExpiresUtc)
    {
        this.TagId = TagId;
        this.Value = Value;
        this.User = User;
        this.AppliedUtc = AppliedUtc;
        this.ExpiresUtc = ExpiresUtc;
    }

    public void Deconstruct(out string TagId, out object? Value, out string User, out DateTimeOffset AppliedUtc, out DateTimeOffset? ExpiresUtc)
    {
        TagId = this.TagId;
        Value = this.Value;
        User = this.User;
        AppliedUtc = this.AppliedUtc;
        ExpiresUtc = this.ExpiresUtc;
    }
}

/// <summary>One value at one moment, which is the unit everything backward of it is built on.</summary>
/// <remarks>
/// A live <see cref="TagValue"/> overwrites itself, so the value of yesterday's scan is not recoverable
/// from it. A series is the answer to "what was this tag doing at a quarter past three on Tuesday" — and
/// to whether an alarm raised at that moment was for a real excursion or a transient, which no amount of
/// sampling the live value can reconstruct after the fact.
/// </remarks>
public sealed record TagSample
{
    public string TagId { get; init; }
    public object? Value { get; init; }
    public TagQuality Quality { get; init; }
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>
    /// What went wrong, when something did, and <strong>empty when nothing did</strong> — including when the
    /// tag turned good again. Recorded in the same row as the boundary it belongs to, rather than as a
    /// separate event, because a fault and the return from it need the same timestamp to be joinable afterwards.
    /// </summary>
    public string? Error { get; init; }
    public TagValueOrigin Origin { get; init; }

    /// <summary>
    /// Whether a force was in effect for this value. Carried alongside <see cref="Origin"/> because a forced
    /// value is not always set at the moment the surrounding values are — it can land between two logic
    /// passes, and then the row needs to say so while the scan still reads as <see cref="TagValueOrigin.Source"/>.
    /// </summary>
    public bool IsForced { get; init; }
    public string DisplayValue => Value is null ? "--" : Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value.ToString() ?? string.Empty;

    public TagSample(string TagId, object? Value, TagQuality Quality, DateTimeOffset TimestampUtc, string? Error = null, TagValueOrigin Origin = TagValueOrigin.Source, bool IsForced = false)
    {
        this.TagId = TagId;
        this.Value = Value;
        this.Quality = Quality;
        this.TimestampUtc = TimestampUtc;
        this.Error = Error;
        this.Origin = Origin;
        this.IsForced = IsForced;
    }

    public void Deconstruct(out string TagId, out object? Value, out TagQuality Quality, out DateTimeOffset TimestampUtc, out string? Error, out TagValueOrigin Origin, out bool IsForced)
    {
        TagId = this.TagId;
        Value = this.Value;
        Quality = this.Quality;
        TimestampUtc = this.TimestampUtc;
        Error = this.Error;
        Origin = this.Origin;
        IsForced = this.IsForced;
    }
}
