namespace DrareTor.Studio.Services;

/// <summary>
/// Signed deployment descriptor for Studio updates.
/// </summary>
public sealed record StudioUpdateManifest(
    int SchemaVersion,
    string Product,
    string Channel,
    string Version,
    string InstallerUrl,
    string InstallerSha256,
    long InstallerSizeBytes,
    DateTimeOffset PublishedAtUtc,
    string? ReleaseNotes = null,
    bool IsRequired = false);

/// <summary>
/// Versioned envelope used to verify server-returned Studio update metadata.
/// </summary>
public sealed record StudioUpdateEnvelope(
    int SchemaVersion,
    string Algorithm,
    string Payload,
    string Signature);

/// <summary>
/// Result of checking whether an update is available for the running Studio.
/// </summary>
public sealed record StudioUpdateCheckResult(
    string CurrentVersion,
    StudioUpdateManifest Manifest,
    bool IsUpdateAvailable,
    string Message);

/// <summary>
/// Download progress payload for installer downloads.
/// </summary>
public sealed record StudioUpdateDownloadProgress(long BytesReceived, long TotalBytes) {
    /// <summary>
    /// Percentage of downloaded bytes relative to total size.
    /// </summary>
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(BytesReceived * 100.0 / TotalBytes, 0, 100)
        : 0;
}

/// <summary>
/// Where the Studio looks for updates: the feed holding one signed <c>{channel}.json</c> envelope per
/// channel, the update-signing public key (PEM) shipped beside the Studio, the folder for downloads, and
/// the settings file saved before an update.
/// </summary>
public sealed record StudioUpdateOptions(
    Uri? FeedAddress,
    string PublicKeyPath,
    string DownloadDirectory,
    string SettingsFilePath)
{
    /// <summary>The environment variable naming the update feed's address.</summary>
    public const string FeedEnvironmentVariable = "DRARETOR_STUDIO_UPDATE_FEED";

    public static StudioUpdateOptions Default()
    {
        var feed = Environment.GetEnvironmentVariable(FeedEnvironmentVariable);
        return new StudioUpdateOptions(
            Uri.TryCreate(feed?.EndsWith('/') == false ? feed + "/" : feed, UriKind.Absolute, out var address) ? address : null,
            System.IO.Path.Combine(AppContext.BaseDirectory, "update-signing-key.pem"),
            System.IO.Path.Combine(StudioReleaseProfile.SettingsDirectory, "updates"),
            new StudioSettingsService().SettingsFilePath);
    }
}
