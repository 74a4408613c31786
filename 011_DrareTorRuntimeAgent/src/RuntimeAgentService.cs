/*
 * Supplies the TLS server certificate for the agent's management and HMI listeners, and defines
 * records for staged releases and persisted agent state. LoadOrCreate picks the source in order:
 * no certificate when no configured URL is https, a store certificate chosen by thumbprint, an
 * existing PFX in the data directory, or a newly generated self-signed certificate. Load opens
 * that same PFX without ever creating it, resolving the password from the explicit option or from
 * the sibling password file. Files are first written under a unique temporary name and restricted
 * to the owner, then moved into place.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DrareTor.Runtime.Agent;

public static class RuntimeAgentCertificate
{
    /// <summary>
    /// Single PFX location, shared by the generated self-signed certificate and by the
    /// password-protected copy of a store certificate.
    /// </summary>
    public static string FilePath(RuntimeAgentOptions options)
    {
        return Path.Combine(options.DataDirectory, "agent.pfx");
    }

    /// <summary>
    /// Sibling file holding the PFX password; PersistRuntimeCertificate writes it and
    /// ResolvePassword reads it when no explicit password is configured.
    /// </summary>
    public static string ChildPasswordPath(RuntimeAgentOptions options)
    {
        return Path.Combine(options.DataDirectory, "runtime-certificate.password");
    }

    /// <summary>
    /// Returns null only when no configured URL parses as an absolute https URL; a thumbprint
    /// configured in that case is an error rather than being silently ignored.
    /// </summary>
    public static X509Certificate2? LoadOrCreate(
        RuntimeAgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var urls = ConfiguredUrls(options);
        if (!urls.Any(value => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps))
        {
            if (!string.IsNullOrWhiteSpace(options.CertificateThumbprint))
            {
                throw new InvalidOperationException(
                    "--certificate-thumbprint '" + options.CertificateThumbprint
                    + "' was configured, but no management or HMI URL uses https, "
                    + "so no TLS listener would use it. Configure an https URL or "
                    + "remove the thumbprint.");
            }

            return null;
        }

        // A thumbprint takes precedence over any PFX already on disk, which is neither read nor
        // validated on this path.
        if (!string.IsNullOrWhiteSpace(options.CertificateThumbprint))
        {
            var stored = FindByThumbprint(options.CertificateThumbprint)
                ?? throw new InvalidOperationException(
                    "Runtime Agent certificate '" + options.CertificateThumbprint
                    + "' was not found or has no private key.");
            Validate(stored, "store certificate " + options.CertificateThumbprint);
            // Only the HMI URLs are checked, so when https is used by management alone, the store
            // certificate is returned without writing a disk copy.
            if (UsesHttps(options.HmiUrls))
            {
                PersistRuntimeCertificate(options, stored);
            }

            return stored;
        }

        Directory.CreateDirectory(options.DataDirectory);
        var path = FilePath(options);
        // An existing file is reused as is; its names are not compared with the current URLs, so
        // later URL changes do not add SAN entries until the file is removed.
        if (File.Exists(path))
        {
            var existing = LoadExisting(options, path, forTlsServer: true);
            Validate(existing, path);
            return existing;
        }

        // The key lives only for this method; the saved PFX carries it afterwards.
        using var rsa = RSA.Create(3072);
        var request = new CertificateRequest(
            "CN=DrareTor Runtime Agent " + Environment.MachineName,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // Marks the certificate as an end entity, not a CA, and makes the extension critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            critical: true));
        // Same serverAuth OID that Validate demands whenever an EKU extension is present.
        var serverUsages = new OidCollection { new("1.3.6.1.5.5.7.3.1", "TLS Web Server Authentication") };
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(serverUsages, critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        foreach (var value in urls)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Host is not ("*" or "+" or "0.0.0.0" or "::"))
            {
                if (IPAddress.TryParse(uri.Host, out var address))
                {
                    san.AddIpAddress(address);
                }
                else
                {
                    san.AddDnsName(uri.Host);
                }
            }
        }
        request.CertificateExtensions.Add(san.Build());

        // NotBefore is set one day in the past so clients whose clocks run slightly behind still
        // accept it; validity ends five years after creation.
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(5));
        // Exported without a password; the file is protected only by owner-only permissions, and a
        // later load resolves a null password unless one is configured or a password file exists.
        var exported = certificate.Export(X509ContentType.Pfx);
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, exported);
        RestrictToOwner(temporary);
        // overwrite: false means this path never replaces a certificate file that is already
        // there.
        File.Move(temporary, path, overwrite: false);
        // The in-memory certificate is disposed by its using, so the saved file is reopened with
        // the TLS key storage flags.
        return X509CertificateLoader.LoadPkcs12FromFile(
            path,
            password: null,
            keyStorageFlags: TlsServerKeyStorageFlags);
    }

    /// <summary>
    /// Unlike LoadOrCreate, this does no validation and uses in-memory key storage; a missing file
    /// throws FileNotFoundException.
    /// </summary>
    public static X509Certificate2 Load(RuntimeAgentOptions options)
    {
        var path = FilePath(options);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Runtime Agent certificate file was not found.", path);
        }

        return LoadExisting(options, path);
    }

    /// <summary>
    /// True only for an explicitly configured password; a password found in the sibling file does
    /// not count.
    /// </summary>
    public static bool UsesPassword(RuntimeAgentOptions options)
    {
        return options.CertificatePassword is not null;
    }

    // Load-time key storage for server certificates. On Windows the TLS layer
    // opens the private key by (subject, issuer, serial) through
    // CertFindCertificateInStore, which only enumerates items with
    // CERT_KEY_PROV_HANDLE_PROP_ID or CERT_KEY_PROV_INFO_PROP_ID properties.
    // EphemeralKeySet keeps the key purely in memory, so no property exists,
    // even though GetRSAPrivateKey can export it. Such certificates must be
    // imported into the machine store before TLS can select them.
    private static X509KeyStorageFlags TlsServerKeyStorageFlags =>
        X509KeyStorageFlags.Exportable
        | (OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
            : X509KeyStorageFlags.EphemeralKeySet);

    private static X509Certificate2 LoadExisting(
        RuntimeAgentOptions options,
        string path,
        bool forTlsServer = false)
    {
        // TLS callers get the store-backed flags; other callers keep the key ephemeral and
        // exportable.
        var keyStorageFlags = forTlsServer
            ? TlsServerKeyStorageFlags
            : X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
        var password = ResolvePassword(options);
        try
        {
            return X509CertificateLoader.LoadPkcs12FromFile(
                path,
                password,
                keyStorageFlags);
        }
        catch (CryptographicException exception)
        {
            // The message depends on whether any password was resolved, pointing either to the
            // password-file option or to the password's source.
            throw new InvalidOperationException(
                password is null
                    ? $"Runtime Agent certificate '{path}' could not be opened without a password. If it is a legacy password-protected file, start the agent with --certificate-password-file <path>; otherwise remove the file and let the agent create a new self-signed certificate."
                    : $"Runtime Agent certificate '{path}' could not be opened with the configured password. Check the password file, or remove the file to let the agent create a new certificate.",
                exception);
        }
    }

    /// <summary>
    /// Resolution order is the explicit option, then the sibling file, then null.
    /// </summary>
    private static string? ResolvePassword(RuntimeAgentOptions options)
    {
        if (options.CertificatePassword is { } explicitPassword)
        {
            return explicitPassword;
        }

        var passwordPath = ChildPasswordPath(options);
        if (!File.Exists(passwordPath))
        {
            return null;
        }

        try
        {
            // Trailing line breaks are removed to undo the newline PersistRuntimeCertificate
            // appends; "abc\r\n" yields "abc".
            return File.ReadAllText(passwordPath).TrimEnd('\r', '\n');
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable password file is treated as absent, so the load then fails with the
            // no-password message.
            return null;
        }
    }

    private static void Validate(X509Certificate2 certificate, string description)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidDataException(
                "Runtime Agent certificate '" + description + "' has no private key.");
        }

        var now = DateTimeOffset.UtcNow;
        // A certificate whose NotAfter equals the current instant already counts as expired.
        if (certificate.NotAfter.ToUniversalTime() <= now.UtcDateTime)
        {
            throw new InvalidDataException(
                $"Runtime Agent certificate '{description}' expired on {certificate.NotAfter:u}. " +
                "Replace the certificate file or configure a valid one with --certificate-thumbprint.");
        }

        if (certificate.NotBefore.ToUniversalTime() > now.UtcDateTime)
        {
            throw new InvalidDataException(
                $"Runtime Agent certificate '{description}' is not valid before {certificate.NotBefore:u}.");
        }

        // Extended key usage is optional, but RFC 5280 makes it significant
        // whenever present: when it does not authorize TLS server
        // authentication, the peer rejects the certificate during the handshake.
        var ekus = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(eku => eku.EnhancedKeyUsages.OfType<Oid>().Select(oid => oid.Value))
            .ToArray();
        // A certificate with no EKU extension passes; one listing only client authentication
        // fails.
        if (ekus.Length > 0
            && !ekus.Contains("1.3.6.1.5.5.7.3.1", StringComparer.Ordinal)) // id-kp-serverAuth
        {
            throw new InvalidDataException(
                "Runtime Agent certificate '" + description
                + "' is not valid for TLS server authentication.");
        }
    }

    private static void PersistRuntimeCertificate(
        RuntimeAgentOptions options,
        X509Certificate2 certificate)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var path = FilePath(options);
        // The on-disk PFX is protected by a fresh password kept in a
        // restricted-permission sibling file.
        var password = AgentSecretHasher.NewSecret();
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            // Export throws CryptographicException when the store key is not exportable, which is
            // reported as the configuration error below.
            File.WriteAllBytes(temporary, certificate.Export(X509ContentType.Pfx, password));
            RestrictToOwner(temporary);
            // The PFX is moved into place before the matching password file is written.
            File.Move(temporary, path, overwrite: true);
            RestrictToOwner(path);
            var passwordPath = ChildPasswordPath(options);
            File.WriteAllText(passwordPath, password + Environment.NewLine);
            RestrictToOwner(passwordPath);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException(
                "The configured Runtime Agent certificate private key must be exportable when HMI HTTPS is enabled.",
                exception);
        }
        finally
        {
            // Runs on success and failure; after a successful move the temporary file no longer
            // exists and nothing is deleted.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static string[] ConfiguredUrls(RuntimeAgentOptions options)
    {
        // Both option strings are semicolon-separated; empty entries and surrounding whitespace
        // are dropped before merging.
        return options.ManagementUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(options.HmiUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool UsesHttps(string urls)
    {
        return urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(value => Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the DER encoding, always 64 characters.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
    {
        return Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }

    private static void RestrictToOwner(string path)
    {
        // On Windows the file keeps the permissions inherited from its directory.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The private directory still provides a fallback where POSIX mode
            // bits are unavailable.
        }
    }

    /// <summary>
    /// LocalMachine is searched before CurrentUser; the first match that has a private key wins,
    /// and matches without one are skipped.
    /// </summary>
    private static X509Certificate2? FindByThumbprint(string thumbprint)
    {
        foreach (var location in new[]
        {
            StoreLocation.LocalMachine,
            StoreLocation.CurrentUser
        })
        {
            using var store = new X509Store(StoreName.My, location);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var match = store.Certificates
                    .Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
                    .OfType<X509Certificate2>()
                    .FirstOrDefault(item => item.HasPrivateKey);
                if (match is not null)
                {
                    return match;
                }
            }
            catch (CryptographicException)
            {
                // Keep looping so the service-owned location remains usable
                // if the current account cannot open another location.
            }
        }

        return null;
    }
}

/// <summary>
/// Describes a staged release package, carrying both a package hash and a package-content hash plus
/// its staging time.
/// </summary>
public sealed record RuntimeReleaseDescriptor(
    string Id,
    string ProjectId,
    string ProjectName,
    string PackageSha256,
    string PackageContentSha256,
    string PackagePath,
    DateTimeOffset StagedAtUtc);

/// <summary>
/// State persisted across restarts; RollbackSnapshotId defaults to null so callers may omit it.
/// </summary>
public sealed record RuntimeAgentPersistentState(
    string? CurrentReleaseId,
    string? PreviousReleaseId,
    bool AutoStart,
    string HmiUrls,
    DateTimeOffset UpdatedAtUtc,
    string? RollbackSnapshotId = null)
{
    /// <summary>
    /// Starting state with no current or previous release, auto-start off, and the timestamp set to
    /// now.
    /// </summary>
    public static RuntimeAgentPersistentState Empty(string hmiUrls) =>
        new(null, null, false, hmiUrls, DateTimeOffset.UtcNow);
}
