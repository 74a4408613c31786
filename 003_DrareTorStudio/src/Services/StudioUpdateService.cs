/*
 * Runs the update path in steps the caller drives in order. CheckAsync fetches the channel's
 * envelope, and Verify checks its RSA signature and yields the manifest. The manifest's schema,
 * product, channel and version are then compared with the running build. DownloadAsync streams the
 * named installer into a per-version folder while hashing it. PrepareLaunch backs up the settings
 * file and writes a JSON plan and a PowerShell script beside the installer, and
 * StudioUpdateLaunch.Start runs that script hidden. The only per-instance mutable state is
 * Channel, and every instance shares one HttpClient.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareTor.Studio.Services;

/// <summary>
/// Studio updates: checks the signed feed of the selected channel, downloads and verifies the installer
/// it names, and prepares the PowerShell handoff that installs it once the Studio has exited.
/// </summary>
public sealed partial class StudioUpdateService
{
    /// <summary>The channel of the installed build, used until the settings name another.</summary>
    public const string InstalledChannel = "stable";
    /// <summary>The product the manifests must name.</summary>
    public const string ProductName = "DrareTor Studio";
    /// <summary>The envelope signature: RSA PKCS#1 v1.5 with SHA-256 over the decoded payload.</summary>
    public const string SignatureAlgorithm = "RS256";
    /// <summary>
    /// Both the envelope and the manifest must carry this schema number.
    /// </summary>
    private const int SchemaVersion = 1;
    private const string HandoffScriptName = "studio-update-handoff.ps1";
    private const string PlanFileName = "studio-update-plan.json";

    /// <summary>
    /// Shared by every instance, with a ten-minute request timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive property matching for the envelope,
    /// the manifest and the plan file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly StudioUpdateOptions _options;

    public StudioUpdateService() : this(StudioUpdateOptions.Default())
    {
    }

    public StudioUpdateService(StudioUpdateOptions options) => _options = options;

    /// <summary>
    /// Read once at the start of each check.
    /// </summary>
    public string Channel { get; private set; } = InstalledChannel;

    /// <summary>The version of the running Studio (the numeric part of its informational version).</summary>
    public static Version CurrentVersion { get; } = ParseVersion(
        typeof(StudioUpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(StudioUpdateService).Assembly.GetName().Version?.ToString()) ?? new Version(0, 0);

    /// <summary>
    /// Null or blank text selects the installed channel; other text is trimmed, e.g. " beta "
    /// becomes "beta".
    /// </summary>
    public void SelectChannel(string channel) =>
        Channel = string.IsNullOrWhiteSpace(channel) ? InstalledChannel : channel.Trim();

    /// <summary>
    /// Reads <c>{feed}/{channel}.json</c>, refuses an envelope whose signature does not verify against the
    /// update-signing key, and compares the manifest's version with the running Studio.
    /// </summary>
    public async Task<StudioUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // No check is possible without a feed address, and the message names the environment
        // variable that supplies one.
        var feed = _options.FeedAddress
            ?? throw new InvalidOperationException(
                $"No update feed is configured (set {StudioUpdateOptions.FeedEnvironmentVariable}).");
        // Copied so that a SelectChannel call during the awaits cannot make the request and the
        // channel comparison disagree.
        var channel = Channel;
        // Escaping keeps the channel a single path segment, e.g. "a/b" becomes "a%2Fb.json".
        // Standard URI resolution replaces the feed's last segment unless its path ends with '/'.
        var envelope = await Http.GetFromJsonAsync<StudioUpdateEnvelope>(
                           new Uri(feed, Uri.EscapeDataString(channel) + ".json"), JsonOptions, cancellationToken)
                       ?? throw new InvalidDataException("The update feed returned an empty envelope.");
        // The signature is checked first against the PEM key file, so no manifest field is trusted
        // before it verifies.
        var manifest = Verify(envelope, await File.ReadAllTextAsync(_options.PublicKeyPath, cancellationToken));
        if (manifest.SchemaVersion != SchemaVersion || manifest.Product != ProductName)
            throw new InvalidDataException($"The update feed describes {manifest.Product} schema {manifest.SchemaVersion}, not {ProductName} schema {SchemaVersion}.");
        // The comparison ignores case, so a manifest naming "Stable" satisfies the "stable"
        // channel; a manifest for a different channel is refused.
        if (!string.Equals(manifest.Channel, channel, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The {channel} feed returned a manifest of the {manifest.Channel} channel.");
        // Prerelease and build suffixes are cut off first, so "2.1.0-beta" compares as 2.1.0.
        var version = ParseVersion(manifest.Version)
            ?? throw new InvalidDataException($"The update version '{manifest.Version}' is not a version.");
        // Only a strictly newer version counts as available; an equal or older one reports up to
        // date.
        var available = version > CurrentVersion;
        return new StudioUpdateCheckResult(CurrentVersion.ToString(), manifest, available, available
            ? $"{ProductName} {manifest.Version} is available on the {channel} channel."
            : $"{ProductName} {CurrentVersion} is up to date on the {channel} channel.");
    }

    /// <summary>Checks the envelope's signature and returns the manifest it carries.</summary>
    internal static StudioUpdateManifest Verify(StudioUpdateEnvelope envelope, string publicKeyPem)
    {
        // Header checks come before any decoding, so an unknown schema or algorithm fails without
        // reading the key.
        if (envelope.SchemaVersion != SchemaVersion || envelope.Algorithm != SignatureAlgorithm)
            throw new CryptographicException($"Update envelope schema {envelope.SchemaVersion} / {envelope.Algorithm} is not supported.");
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            // Bad Base64 is reported as a CryptographicException, so callers see one exception
            // type for a rejected envelope.
            throw new CryptographicException("The update envelope is not Base64.");
        }
        // ImportFromPem throws when the text holds no readable RSA key.
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("The update manifest's signature is not valid; the update is refused.");
        // Deserializes the same bytes that were verified, so the manifest cannot differ from what
        // was signed.
        return JsonSerializer.Deserialize<StudioUpdateManifest>(payload, JsonOptions)
               ?? throw new InvalidDataException("The signed update manifest is empty.");
    }

    /// <summary>
    /// Downloads the installer the manifest names (relative to the feed or absolute) and keeps it only when
    /// its size and SHA-256 are the signed ones.
    /// </summary>
    public async Task<VerifiedStudioInstaller> DownloadAsync(
        StudioUpdateManifest manifest,
        IProgress<StudioUpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // With a feed configured, a relative installer URL resolves against it, while an absolute
        // one stays as it is. Without a feed the URL must be absolute.
        var source = _options.FeedAddress is { } feed
            ? new Uri(feed, manifest.InstallerUrl)
            : new Uri(manifest.InstallerUrl, UriKind.Absolute);
        // Only the last path segment is used. An empty name, or one with characters not allowed in
        // file names, falls back to a fixed setup name.
        var fileName = Path.GetFileName(source.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            fileName = "DrareTorStudioSetup.exe";
        // Each version gets its own folder under the download directory, with characters not
        // allowed in file names replaced by '_', e.g. "2.0/rc" gives "2.0_rc".
        var directory = Path.Combine(_options.DownloadDirectory, string.Concat(
            manifest.Version.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);

        // ResponseHeadersRead lets the body be streamed chunk by chunk instead of being buffered
        // whole.
        using (var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                received += read;
                // Stops as soon as more bytes have arrived than were signed, without writing the
                // excess. E.g. a signed size of 1000 with chunks of 800 and 800 breaks at 1600 and
                // fails the size check below.
                if (received > manifest.InstallerSizeBytes) break;
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // Reported after each written chunk, with the signed size as the total.
                progress?.Report(new StudioUpdateDownloadProgress(received, manifest.InstallerSizeBytes));
            }
            // ToHexString gives uppercase hex, hence the case-insensitive comparison with the
            // signed value.
            var sha256 = Convert.ToHexString(hash.GetHashAndReset());
            // Both checks must pass: a body shorter than the signed size fails here just as an
            // oversized one does.
            if (received == manifest.InstallerSizeBytes &&
                string.Equals(sha256, manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                return new VerifiedStudioInstaller(manifest, path);
        }

        // Runs after the using block has closed the output stream, so the rejected file can be
        // deleted.
        File.Delete(path);
        throw new CryptographicException(
            $"The downloaded installer is not the signed one (size or SHA-256 differ); {ProductName} {manifest.Version} is refused.");
    }

    /// <summary>
    /// Saves the settings as they are before the update, and writes the plan and the handoff script that
    /// waits for this Studio to exit, re-checks and runs the installer, restores the settings when it
    /// fails, and starts the Studio again.
    /// </summary>
    public StudioUpdateLaunch PrepareLaunch(VerifiedStudioInstaller installer)
    {
        // The backup, plan and script all sit in the installer's version folder.
        var directory = Path.GetDirectoryName(installer.Path)!;
        // A backup is made only when a settings file exists. Otherwise the plan carries a null
        // backup path and the script skips the restore.
        var hasRollback = File.Exists(_options.SettingsFilePath);
        if (hasRollback) File.Copy(_options.SettingsFilePath, installer.SettingsBackupPath, overwrite: true);
        var planPath = Path.Combine(directory, PlanFileName);
        // Gives the handoff script the process id to wait on, the installer and its signed hash to
        // check again, and the paths it needs for restoring and relaunching.
        File.WriteAllText(planPath, JsonSerializer.Serialize(new
        {
            installerPath = installer.Path,
            installerSha256 = installer.Manifest.InstallerSha256,
            version = installer.Manifest.Version,
            processId = Environment.ProcessId,
            studioPath = Environment.ProcessPath,
            settingsPath = _options.SettingsFilePath,
            settingsBackupPath = hasRollback ? installer.SettingsBackupPath : null
        }, JsonOptions));
        var scriptPath = Path.Combine(directory, HandoffScriptName);
        // Overwritten by each preparation with the fixed script text.
        File.WriteAllText(scriptPath, HandoffScript);
        return new StudioUpdateLaunch(planPath, scriptPath, hasRollback);
    }

    /// <summary>
    /// Null or unparsable text gives null; "1.4.2+abc" gives 1.4.2.
    /// </summary>
    private static Version? ParseVersion(string? text) =>
        Version.TryParse(text?.Split('-', '+')[0].Trim(), out var version) ? version : null;

    /// <summary>
    /// Takes the plan path as its one parameter and stops at the first error. It waits up to 120
    /// seconds for the Studio's process, recomputes the installer's SHA-256 and compares it with
    /// the plan. An .msi installs through msiexec and anything else runs directly, both quiet and
    /// without restart, and a nonzero exit code counts as failure. A failure is logged beside the
    /// plan, then the backed-up settings are copied back. The last line, outside the try, starts
    /// the Studio again if its path still exists.
    /// </summary>
    private const string HandoffScript = """
        # DrareTor Studio update handoff: waits for the Studio to exit, re-checks and runs the verified
        # installer, restores the settings saved before the update when it fails, and restarts the Studio.
        param([Parameter(Mandatory = $true)][string]$PlanPath)
        $ErrorActionPreference = 'Stop'
        $plan = Get-Content -LiteralPath $PlanPath -Raw | ConvertFrom-Json
        $log = Join-Path (Split-Path -Parent $PlanPath) 'studio-update-handoff.log'
        function Write-Log([string]$text) { Add-Content -LiteralPath $log -Value ('{0:o} {1}' -f (Get-Date), $text) }
        try {
            $studio = Get-Process -Id $plan.processId -ErrorAction SilentlyContinue
            if ($studio -and -not $studio.WaitForExit(120000)) { throw 'The Studio did not exit.' }
            $hash = (Get-FileHash -LiteralPath $plan.installerPath -Algorithm SHA256).Hash
            if ($hash -ne $plan.installerSha256) { throw 'The installer changed after it was verified.' }
            if ($plan.installerPath -like '*.msi') {
                $setup = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', ('"{0}"' -f $plan.installerPath), '/qn', '/norestart') -Wait -PassThru
            } else {
                $setup = Start-Process -FilePath $plan.installerPath -ArgumentList @('/quiet', '/norestart') -Wait -PassThru
            }
            if ($setup.ExitCode -ne 0) { throw ('The installer exited with code {0}.' -f $setup.ExitCode) }
            Write-Log ('Installed {0}.' -f $plan.version)
        } catch {
            Write-Log ('Update failed: {0}' -f $_)
            if ($plan.settingsBackupPath -and (Test-Path -LiteralPath $plan.settingsBackupPath)) {
                Copy-Item -LiteralPath $plan.settingsBackupPath -Destination $plan.settingsPath -Force
                Write-Log 'Settings restored.'
            }
        }
        if ($plan.studioPath -and (Test-Path -LiteralPath $plan.studioPath)) { Start-Process -FilePath $plan.studioPath }
        """;
}

public sealed record VerifiedStudioInstaller(StudioUpdateManifest Manifest, string Path)
{
    /// <summary>
    /// Lies next to the installer, so each version folder keeps its own copy of the settings taken
    /// before that update.
    /// </summary>
    public string SettingsBackupPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(Path)!, "settings-before-next-update.json");
}

public sealed record StudioUpdateLaunch(string PlanPath, string ScriptPath, bool HasRollback)
{
    public Process Start()
    {
        // Windows PowerShell is used by its full path in the system folder rather than through a
        // PATH lookup. UseShellExecute must be false for CreateNoWindow to take effect.
        var startInfo = new ProcessStartInfo
        {
            FileName = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = System.IO.Path.GetDirectoryName(PlanPath)!
        };
        // Each argument is added separately, so the runtime quotes paths with spaces. -NoProfile
        // skips user profiles, -ExecutionPolicy Bypass applies to this process only, and -PlanPath
        // fills the script's mandatory parameter.
        foreach (var argument in new[]
        {
            "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-File", ScriptPath, "-PlanPath", PlanPath
        })
            startInfo.ArgumentList.Add(argument);
        // Process.Start returns null when no new process was started, and that case becomes an
        // exception.
        return Process.Start(startInfo)
               ?? throw new InvalidOperationException("Windows could not start the update handoff.");
    }
}
