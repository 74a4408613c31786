using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DrareTor.Security;

/// <summary>
/// PBKDF2-SHA256 password hashes in a self-describing form:
/// <c>pbkdf2-sha256$&lt;iterations&gt;$&lt;salt&gt;$&lt;hash&gt;</c> (salt and hash in Base64).
/// </summary>
public static class PasswordHasher
{
    private const string Scheme = "pbkdf2-sha256";
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static string Hash(string password, int iterations)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, iterations);
        return string.Join('$', Scheme, iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    /// <summary>Checks a password against a stored hash in fixed time; a malformed hash never matches.</summary>
    public static bool Verify(string password, string? hash)
    {
        if (!TryParse(hash, out var iterations, out var salt, out var expected))
            return false;
        var actual = Derive(password ?? string.Empty, salt, iterations);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Whether a stored hash was made with fewer iterations than the policy asks for, or can't be read.</summary>
    public static bool NeedsRehash(string? hash, int iterations)
        => !TryParse(hash, out var stored, out _, out _) || stored < iterations;

    /// <summary>Spends the time of a real check, so an unknown user name answers as slowly as a known one.</summary>
    public static void VerifyDummy(string password, int iterations)
        => Derive(password ?? string.Empty, new byte[SaltBytes], iterations);

    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, HashBytes);

    private static bool TryParse(string? hash, out int iterations, out byte[] salt, out byte[] expected)
    {
        iterations = 0;
        salt = expected = [];
        var parts = hash?.Split('$');
        if (parts is not { Length: 4 } || parts[0] != Scheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations <= 0)
            return false;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        return salt.Length > 0 && expected.Length == HashBytes;
    }
}
