/*
 * Turns the runtime's command line into an immutable options record, filling defaults and making
 * every path absolute against the current directory. Parse reads '--name value' pairs into a
 * case-insensitive dictionary, with --security-allow-insecure-login as the only bare flag. It then
 * rejects unknown names, a missing --package and a bad historian day count before building the
 * record. ToSecurityPolicy carries the insecure-login flag into the default security policy.
 */
using System.Globalization;
using DrareTor.Security;

namespace DrareTor.Runtime;

/// <summary>How one runtime process is started: its package, listeners, data and security.</summary>
public sealed record RuntimeOptions
{
    /// <summary>The listener used when <c>--urls</c> is not given.</summary>
    public const string DefaultUrls = "http://127.0.0.1:5080";

    public const string Usage =
        "Usage: DrareTor.Runtime --package project.metapkg [--urls http://127.0.0.1:5080] [--data directory] " +
        "[--security-directory directory] [--https-certificate file.pfx [--https-certificate-password-file path]] " +
        "[--security-allow-insecure-login] " +
        "[--storage-historian-days 30]";

    /// <summary>The <c>.metapkg</c> the runtime serves.</summary>
    public string PackagePath { get; init; } = string.Empty;

    /// <summary>The HMI listeners, a ';' separated list.</summary>
    public string Urls { get; init; } = DefaultUrls;

    /// <summary>Holds runtime.db and logs/.</summary>
    public string DataDirectory { get; init; } = Path.GetFullPath("data");

    /// <summary>
    /// Stays null until set, so the getter follows whatever DataDirectory ends up being. For
    /// example, an initializer that sets only DataDirectory = "/srv/d" gives a SecurityDirectory of
    /// "/srv/d/security".
    /// </summary>
    private string? _securityDirectory;

    /// <summary>Holds users.json and bootstrap-admin.txt; defaults to DataDirectory/security.</summary>
    public string SecurityDirectory
    {
        get => _securityDirectory ?? Path.Combine(DataDirectory, "security");
        init => _securityDirectory = value;
    }

    public StorageOptions Storage { get; init; } = StorageOptions.Default;

    /// <summary>A PKCS#12 certificate file; when set, the https listeners use it.</summary>
    public string? HttpsCertificatePath { get; init; }

    /// <summary>A file whose first line is the certificate's password (the Runtime Agent writes one beside its PFX).</summary>
    public string? HttpsCertificatePasswordFile { get; init; }

    /// <summary>Accept a password over cleartext from a non-loopback address.</summary>
    public bool AllowInsecureRemoteLogin { get; init; }

    public SecurityPolicy ToSecurityPolicy() =>
        SecurityPolicy.Default with { AllowInsecureRemoteLogin = AllowInsecureRemoteLogin };

    /// <summary>Reads the command line; throws <see cref="ArgumentException"/> on a bad argument.</summary>
    public static RuntimeOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        bool allowInsecure = false;
        for (int index = 0; index < args.Length; index++)
        {
            string name = args[index];
            // The flag takes no value and is checked before the pair rule, so it can appear
            // anywhere in the list.
            if (string.Equals(name, "--security-allow-insecure-login", StringComparison.OrdinalIgnoreCase))
            {
                allowInsecure = true;
                continue;
            }

            // A name without "--", or a name in last position with nothing after it, throws. The
            // following argument is taken as the value even if it starts with "--", so "--urls
            // --data" sets urls to "--data".
            if (!name.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length)
            {
                throw new ArgumentException($"Invalid Runtime argument '{name}'.");
            }

            // The name is stored without its dashes, and a repeated name overwrites the earlier
            // value regardless of case. For example, "--Data x --data y" leaves data as y. A bare
            // "--" stores an empty key, which the check below reports as unknown.
            values[name[2..]] = args[++index];
        }

        string[] known = ["package", "urls", "data", "security-directory", "https-certificate", "https-certificate-password-file",
            "storage-historian-days"];
        // Only the first unknown name is reported.
        string? unknown = values.Keys.FirstOrDefault(key => !known.Contains(key, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
        {
            throw new ArgumentException($"Unknown Runtime argument '--{unknown}'.");
        }

        if (!values.TryGetValue("package", out string? package) || string.IsNullOrWhiteSpace(package))
        {
            throw new ArgumentException("--package is required: name the .metapkg to run.");
        }

        StorageOptions storage = StorageOptions.Default;
        if (values.TryGetValue("storage-historian-days", out string? days))
        {
            // NumberStyles.None accepts digits only, so "30" passes while " 30", "+30" and "-1"
            // fail. Zero is rejected by the lower bound, and values above int.MaxValue fail to
            // parse.
            if (!int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out int historianDays) || historianDays < 1)
            {
                throw new ArgumentException($"--storage-historian-days must be a whole number of days, not '{days}'.");
            }

            storage = storage with { HistorianDays = historianDays };
        }

        // The data path is resolved once here, so the default security directory below is built
        // from the same absolute path.
        string data = Path.GetFullPath(values.GetValueOrDefault("data") ?? "data");
        return new RuntimeOptions
        {
            PackagePath = Path.GetFullPath(package),
            Urls = values.GetValueOrDefault("urls") ?? DefaultUrls,
            DataDirectory = data,
            SecurityDirectory = values.TryGetValue("security-directory", out string? security)
                ? Path.GetFullPath(security)
                : Path.Combine(data, "security"),
            Storage = storage,
            HttpsCertificatePath = values.TryGetValue("https-certificate", out string? certificate)
                ? Path.GetFullPath(certificate)
                : null,
            HttpsCertificatePasswordFile = values.TryGetValue("https-certificate-password-file", out string? passwordFile)
                ? Path.GetFullPath(passwordFile)
                : null,
            AllowInsecureRemoteLogin = allowInsecure
        };
    }
}
