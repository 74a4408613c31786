/*
 * Stores each runtime credential record as a DPAPI-encrypted file for the current user, one file
 * per reference, in a directory created by the constructor. Every operation turns its reference
 * into a file path through ResolvePath, which rejects anything not shaped like CreateReference
 * output. Saving serializes to JSON, encrypts, zeroes the buffers, and writes through a temporary
 * file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Studio.Services;

public sealed class RuntimeSecretStore : IRuntimeSecretStore
{
    /// <summary>
    /// The same entropy goes to both Protect and Unprotect; changing it leaves existing files
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = "DrareTor.Runtime.Credentials.v1"u8.ToArray();
    /// <summary>
    /// Web defaults apply to both writing and reading, so property names round-trip consistently.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _directory;

    public RuntimeSecretStore(string? directory = null)
    {
        // The path is made absolute so later combinations don't depend on the current directory.
        _directory = Path.GetFullPath(directory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DrareTor",
                "Credentials"));
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, the only form ResolvePath accepts.
    /// </summary>
    public string CreateReference() => $"runtime-secret:{Guid.NewGuid():N}";

    public async Task SaveAsync(string reference, RuntimeCredentialSecret secret, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var path = ResolvePath(reference);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(secret, JsonOptions);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            // The serialized plaintext is wiped even if encryption throws.
            CryptographicOperations.ZeroMemory(plaintext);
        }

        // A random suffix keeps concurrent saves from sharing a temporary file, and the move
        // replaces the old file only after a complete write.
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            // A temporary file remains only if the write or move failed or was cancelled.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public async Task<RuntimeCredentialSecret?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(reference);
        // A missing file yields null, while decryption or parse failures throw
        // InvalidDataException.
        if (!File.Exists(path)) return null;

        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        byte[] plaintext;
        try
        {
            plaintext = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("Runtime credentials cannot be decrypted for the current Windows user.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
        }

        try
        {
            // A JSON null literal deserializes to null and is rejected as empty.
            return JsonSerializer.Deserialize<RuntimeCredentialSecret>(plaintext, JsonOptions)
                ?? throw new InvalidDataException("Runtime credential record is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Runtime credential record is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public Task DeleteAsync(string reference, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = ResolvePath(reference);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string ResolvePath(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)
            || !reference.StartsWith("runtime-secret:", StringComparison.Ordinal)
            || !Guid.TryParseExact(reference["runtime-secret:".Length..], "N", out var id))
        {
            throw new ArgumentException("Runtime credential reference is invalid.", nameof(reference));
        }

        // Re-formatting the parsed Guid keeps the file name inside _directory, so for example
        // "runtime-secret:../x" throws instead.
        return Path.Combine(_directory, $"{id:N}.bin");
    }
}
