/*
 * Turns command-line arguments into the agent's settings. It fills defaults for the data
 * directory, runtime executable, listener URLs, token file and service name, then checks the URLs,
 * the service name and the certificate options before building the record. Parse is the entry
 * point, and each private helper defaults or validates one value. The certificate password is read
 * from its file only when that property is accessed, so a missing or unreadable file surfaces then
 * as ArgumentException, not during parsing.
 */
namespace DrareTor.Runtime.Agent;

public sealed record RuntimeAgentOptions(
    string DataDirectory,
    string RuntimeExecutable,
    string ManagementUrls,
    string HmiUrls,
    string TokenFile,
    bool ServiceMode,
    string ServiceName,
    string? CertificateThumbprint)
{
    public const string DefaultServiceName = "DrareTorRuntimeAgent";

    public string? CertificatePasswordFile { get; init; }

    public bool ResetCredentials { get; init; }

    public bool AllowInsecureManagement { get; init; }

    /// <summary>
    /// Reads the file again on every access with no caching. Only trailing CR and LF characters are
    /// stripped, so any other whitespace stays part of the password.
    /// </summary>
    public string? CertificatePassword
    {
        get
        {
            if (CertificatePasswordFile is null)
                return null;

            if (!File.Exists(CertificatePasswordFile))
            {
                throw new ArgumentException(
                    $"Runtime Agent certificate password file was not found: {CertificatePasswordFile}");
            }

            try
            {
                return File.ReadAllText(CertificatePasswordFile).TrimEnd('\r', '\n');
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new ArgumentException(
                    "Runtime Agent certificate password file could not be read.", exception);
            }
        }
    }

    public static RuntimeAgentOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Keys are stored without their leading dashes and matched case-insensitively. A repeated
        // option overwrites the earlier value, so the last occurrence wins.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        bool service = false;
        bool resetCredentials = false;
        bool allowInsecure = false;
        // The three flags below take no value; every other token must come as a "--name value"
        // pair.
        for (int index = 0; index < args.Length; index++)
        {
            string name = args[index];
            if (string.Equals(name, "--service", StringComparison.OrdinalIgnoreCase))
            {
                service = true;
                continue;
            }

            if (string.Equals(name, "--reset-credentials", StringComparison.OrdinalIgnoreCase))
            {
                resetCredentials = true;
                continue;
            }

            if (string.Equals(
                    name,
                    "--security-allow-insecure-management",
                    StringComparison.OrdinalIgnoreCase))
            {
                allowInsecure = true;
                continue;
            }

            // A bare word, or an option in last position with no value after it, is rejected. The
            // value itself is not inspected: "--data --service" stores "--service" as the data
            // path and does not set service mode. Unrecognised option names are stored and never
            // read.
            if (!name.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length)
                throw new ArgumentException($"Invalid Runtime Agent argument '{name}'.");

            // The pre-increment consumes the value, so the loop's own increment moves on to the
            // next option.
            values[name[2..]] = args[++index];
        }

        // Relative paths are resolved against the current working directory at parse time.
        string data = Path.GetFullPath(Get(
            values,
            "data",
            DefaultDataDirectory()));
        string runtime = Path.GetFullPath(Get(
            values,
            "runtime",
            DefaultRuntimePath()));
        // Both listener lists default to loopback addresses, HTTPS for management and HTTP for the
        // HMI.
        string urls = Get(values, "urls", "https://127.0.0.1:5091");
        string hmi = Get(values, "hmi-urls", "http://127.0.0.1:5080");
        ValidateUrls(urls, "management");
        ValidateUrls(hmi, "HMI");

        // The default token path is built from the already-resolved data directory, so changing
        // --data also moves the token unless --token-file is given.
        string token = Path.GetFullPath(Get(
            values,
            "token-file",
            Path.Combine(data, "agent.token")));
        string serviceName = ValidateServiceName(Get(values, "service-name", DefaultServiceName));
        // TryGetValue leaves these null when absent; blank values are then treated the same as
        // absent.
        values.TryGetValue("certificate-thumbprint", out string? thumbprint);
        values.TryGetValue("certificate-password-file", out string? certificatePasswordFile);
        if (!string.IsNullOrWhiteSpace(certificatePasswordFile) &&
            !string.IsNullOrWhiteSpace(thumbprint))
        {
            throw new ArgumentException(
                "--certificate-password-file applies to a certificate file and cannot be " +
                "combined with --certificate-thumbprint.");
        }

        return new RuntimeAgentOptions(data, runtime, urls, hmi, token, service, serviceName,
                string.IsNullOrWhiteSpace(thumbprint) ? null : NormalizeThumbprint(thumbprint))
        {
            CertificatePasswordFile = string.IsNullOrWhiteSpace(certificatePasswordFile)
                ? null
                : Path.GetFullPath(certificatePasswordFile),
            ResetCredentials = resetCredentials,
            AllowInsecureManagement = allowInsecure
        };
    }

    /// <summary>
    /// A missing, empty or whitespace-only value falls back, so "--data ' '" gives the default
    /// directory.
    /// </summary>
    private static string Get(
        IReadOnlyDictionary<string, string> values,
        string name,
        string fallback) =>
        values.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;

    private static void ValidateUrls(string value, string kind)
    {
        string[] urls = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (urls.Length == 0 || urls.Any(url =>
                !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme is not ("http" or "https") ||
                uri.Port is < 1 or > 65535))
        {
            throw new ArgumentException($"Runtime Agent {kind} URL list is invalid: '{value}'.");
        }

        string[] schemes = urls.Select(url => new Uri(url).Scheme)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (schemes.Length > 1)
        {
            throw new ArgumentException(
                $"Runtime Agent {kind} URL list mixes {string.Join(" and ", schemes)}; " +
                "use one scheme per listener list.");
        }
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them: "ab:cd 12" becomes "ABCD12". An input with no hex
    /// digits yields an empty string, not null.
    /// </summary>
    private static string NormalizeThumbprint(string value) =>
        new string(value.Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Example: "my.agent-1" passes, while "_agent" fails because of its first character and "a b"
    /// fails because of the space.
    /// </summary>
    private static string ValidateServiceName(string value) =>
        value is { Length: >= 1 and <= 64 } &&
            char.IsAsciiLetterOrDigit(value[0]) &&
            !value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '_' or '.'))
            ? value
            : throw new ArgumentException(
                "Runtime Agent service name must contain 1-64 ASCII letters, digits, '.', '-' or '_' and " +
                "start with a letter or digit.");

    /// <summary>
    /// Uses a fixed path off Windows; on Windows the directory sits under the machine-wide
    /// application data folder.
    /// </summary>
    private static string DefaultDataDirectory()
    {
        if (!OperatingSystem.IsWindows())
            return "/var/lib/draretor/runtime-agent";

        string appData = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(appData, "DrareTor", "RuntimeAgent");
    }

    /// <summary>
    /// Expects the runtime executable beside the agent's own binaries, with ".exe" added only on
    /// Windows.
    /// </summary>
    private static string DefaultRuntimePath() =>
        Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "DrareTor.Runtime.exe" : "DrareTor.Runtime");
}
