/*
 * Turns SSH host-key fingerprints into one canonical form, "SHA256:" followed by unpadded base64,
 * and compares two of them in constant time. A factory builds SSH.NET-backed runtime transports
 * from connection settings.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using DrareTor.Runtime;
using Renci.SshNet;

namespace DrareTor.Studio.Services;

public static class RuntimeSshFingerprint
{
    public static string Normalize(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var normalized = value.Trim();
        // The seven-character prefix is matched case-insensitively and removed.
        if (normalized.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[7..];
        normalized = normalized.TrimEnd('=');
        byte[] hash;
        try
        {
            // Restores padding to a multiple of four, e.g. 43 characters become 44 with one '='.
            hash = Convert.FromBase64String(normalized.PadRight((normalized.Length + 3) / 4 * 4, '='));
        }
        catch (FormatException exception)
        {
            throw new FormatException(
                "The SSH host-key fingerprint must use SHA256 base64 format.",
                exception);
        }

        // Rejects base64 that decodes to anything other than a 32-byte SHA-256 digest.
        if (hash.Length != 32)
            throw new FormatException("The SSH host-key fingerprint must contain a 32-byte SHA256 hash.");
        // Re-encoding makes every accepted spelling map to the same string.
        return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
    }

    public static bool Equals(string expected, string actual)
    {
        // Both sides are normalized first, so malformed input throws FormatException rather than
        // returning false.
        var expectedBytes = Encoding.ASCII.GetBytes(Normalize(expected));
        var actualBytes = Encoding.ASCII.GetBytes(Normalize(actual));
        try
        {
            return expectedBytes.Length == actualBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
        }
        finally
        {
            // Both buffers are wiped once the comparison finishes.
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(actualBytes);
        }
    }
}

public sealed class SshNetRuntimeTransportFactory : IRuntimeSshTransportFactory
{
    public IRuntimeSshTransport Create(RuntimeSshConnectionSettings settings) => new SshNetRuntimeTransport(settings);
}
