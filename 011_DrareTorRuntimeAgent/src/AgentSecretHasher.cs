/*
 * Creates random secrets, hashes them with SHA-256 into lowercase hex, and compares hashes in
 * fixed time. It also holds indented and single-line JSON options that share a camel-case,
 * case-insensitive naming setup.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DrareTor.Runtime.Agent;

public static class AgentSecretHasher
{
    public const int SecretBytes = 32;
    public const int PrefixLength = 8;

    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static JsonSerializerOptions LineJsonOptions { get; } = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(SecretBytes);
        // 32 bytes encode to 44 base64 characters with one '=' of padding, which leaves 43
        // URL-safe characters after trimming.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    public static string Hash(string secret)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        // A SHA-256 digest of 32 bytes always gives 64 hex characters.
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// A secret of 8 characters or fewer is its own prefix.
    /// </summary>
    public static string Prefix(string secret) =>
        secret.Length <= PrefixLength ? secret : secret[..PrefixLength];

    public static bool HashEquals(string left, string right)
    {
        // Hashes from Hash are always 64 characters, so this early exit tells nothing about their
        // content.
        if (left.Length != right.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left),
            Encoding.ASCII.GetBytes(right));
    }
}
