/*
 * The persisted shape of the credential store: a schema version and a list of credentials. Each
 * credential holds a secret hash, a short secret prefix, its capabilities as a name string, and
 * lifecycle timestamps. Capabilities are parsed only when asked for, and the public view exposes
 * the prefix and the parsed names but not the hash.
 */
using System.Text.Json.Serialization;

namespace DrareTor.Runtime.Agent;

public sealed class AgentCredentialDocument
{
    public const string CurrentVersion = "1.0";

    public string SchemaVersion { get; set; } = CurrentVersion;

    public List<AgentCredential> Credentials { get; set; } = new();
}

public sealed class AgentCredential
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The JSON name is fixed whatever the naming policy, and it holds AgentSecretHasher.Hash
    /// output.
    /// </summary>
    [JsonPropertyName("secretSha256")]
    public string SecretHash { get; set; } = string.Empty;

    public string SecretPrefix { get; set; } = string.Empty;

    /// <summary>
    /// Comma-separated capability names; see
    /// <see cref="AgentCapabilityNames"/>.
    /// </summary>
    public string Capabilities { get; set; } = string.Empty;

    /// <summary>
    /// When the JSON lacks this field, it takes the time of deserialisation.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? ExpiresAtUtc { get; set; }

    public DateTimeOffset? RevokedAtUtc { get; set; }

    public DateTimeOffset? LastUsedAtUtc { get; set; }

    /// <summary>
    /// An unparseable string grants nothing at all rather than the names that did parse.
    /// </summary>
    public AgentCapability ResolveCapabilities() =>
        AgentCapabilityNames.TryParse(Capabilities, out var capabilities, out _)
            ? capabilities
            : AgentCapability.None;

    /// <summary>
    /// A credential authorises something only while it is neither revoked nor,
    /// if it was given an expiry, past that expiry.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset now) =>
        RevokedAtUtc is null && (ExpiresAtUtc is null || ExpiresAtUtc > now);

    /// <summary>
    /// SecretHash is left out, so only the prefix identifies the secret here.
    /// </summary>
    public object ToPublicView() => new
    {
        Id,
        Name,
        SecretPrefix,
        Capabilities = AgentCapabilityNames.ToNames(ResolveCapabilities()),
        CreatedAtUtc,
        ExpiresAtUtc,
        RevokedAtUtc,
        LastUsedAtUtc,
    };
}
