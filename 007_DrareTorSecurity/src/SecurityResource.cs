namespace DrareTor.Security;

/// <summary>
/// Names <i>which</i> object an action applies to, on top of <i>what</i>
/// the action is.
///
/// Permission first: a principal must hold the permission a
/// call requires and be granted the resource, and re-resolve both for each
/// item a subscription reports — a query is evaluated, not a point read.
/// No existing customer configuration carries grants, and a principal with
/// none is unchanged.
/// </summary>
public enum SecurityResourceKind
{
    /// <summary>A runtime-wide capability (shutdown, user administration).
    ///   Not scopable per object.</summary>
    Runtime,
    /// <summary>
    /// The lowercased member name becomes the key prefix, for example "tag:". Renaming a member
    /// changes every key and stops existing grants from matching.
    /// </summary>
    Tag,
    Screen,
    Device,
}

/// <summary>
/// Record equality compares Id ordinally and is case-sensitive, unlike the case-insensitive
/// matching in the authorizer.
/// </summary>
public sealed record SecurityResource(SecurityResourceKind Kind, string Id)
{
    /// <summary>
    /// A runtime-wide resource. There is exactly one of these, so it gets a
    /// name instead of an id.
    /// </summary>
    public static SecurityResource Runtime { get; } = new(SecurityResourceKind.Runtime, string.Empty);

    /// <summary>
    /// The Id is kept as given, so Tag("Boiler-1") has the key "tag:Boiler-1". Grants must include
    /// the kind prefix to match it.
    /// </summary>
    public static SecurityResource Tag(string tagId) => new(SecurityResourceKind.Tag, tagId);
    public static SecurityResource Screen(string screenId) => new(SecurityResourceKind.Screen, screenId);
    public static SecurityResource Device(string deviceId) => new(SecurityResourceKind.Device, deviceId);

    /// <summary>
    /// A single canonical token for the resource, for comparisons and audit.
    /// Compared case-insensitively by the authorizer: a grant written as
    /// <c>boiler-1</c> and an action on <c>Boiler-1</c> are one station, and
    /// telling them apart would hand an operator a way around their own grant.
    /// </summary>
    public string Key => Kind == SecurityResourceKind.Runtime ? "runtime" : $"{Kind.ToString().ToLowerInvariant()}:{Id}";

    /// <summary>
    /// Overriding the generated record ToString makes interpolation, as in denial messages, show
    /// the key rather than the member list.
    /// </summary>
    public override string ToString() => Key;
}
