namespace DrareTor.Studio.Services;

/// <summary>
/// The operating systems a remote node can be identified as.
/// </summary>
public enum RemoteOperatingSystemKind
{
    Unknown,
    Windows,
    Linux
}

/// <summary>
/// The platform a node runs, as identified by the probe.
/// </summary>
public sealed record RemotePlatform(
    RemoteOperatingSystemKind OperatingSystem,
    string Architecture,
    string RuntimeIdentifier,
    string HostName,
    string DisplayName,
    string? Version)
{
    /// <summary>The platform of a node that could not be identified.</summary>
    public static readonly RemotePlatform Unknown =
        new(RemoteOperatingSystemKind.Unknown, string.Empty, string.Empty, string.Empty, "Unknown", null);

    /// <summary>
    /// Whether the platform is one the Alpha deployment knows: win-x64 and linux-x64 only.
    /// </summary>
    public bool IsSupported =>
        RuntimeIdentifier is "win-x64" or "linux-x64";

    public string OsText => OperatingSystem switch
    {
        RemoteOperatingSystemKind.Windows => "Windows",
        RemoteOperatingSystemKind.Linux => "Linux",
        _ => "Unknown"
    };

    /// <summary>
    /// E.g. "Ubuntu (24.04), x64, RID: linux-x64".
    /// </summary>
    public string Summary => OperatingSystem == RemoteOperatingSystemKind.Unknown
        ? "The platform could not be detected."
        : $"{DisplayName} ({Version ?? "version unknown"}), {Architecture}, RID: {RuntimeIdentifier}";
}

/// <summary>
/// The result of the Test Connection probe over SSH: the platform, the admin rights, and what is
/// already installed.
/// </summary>
public sealed record RemoteNodeProbe(
    RemotePlatform Platform,
    /// <summary>
    /// Whether the DrareTor engine is on the node: there is either the agent service or the
    /// install location.
    /// </summary>
    bool IsDrareTorInstalled,
    /// <summary>Release build of the installed engine; null if it could not be determined.</summary>
    string? InstalledEngineReleaseId,
    /// <summary>Agent service state ("Running", "Stopped"...); null if it could not be determined.</summary>
    string? AgentServiceState,
    /// <summary>Whether the user has elevation (a member of the Administrators group / root).</summary>
    bool IsElevated,
    IReadOnlyList<string> SatisfiedPrerequisites,
    IReadOnlyList<string> MissingPrerequisites)
{
    /// <summary>
    /// Whether the selected node can be deployed: the platform is supported and there are no missing
    /// prerequisites. Elevation is not part of this flag.
    /// </summary>
    public bool IsReady => Platform.IsSupported && MissingPrerequisites.Count == 0;

    public string AgentStateText => !IsDrareTorInstalled
        ? "not installed"
        : $"installed ({AgentServiceState ?? "service state unknown"}"
            + (InstalledEngineReleaseId is { Length: > 0 } release ? $", engine {release}" : string.Empty)
            + ")";

    public IReadOnlyList<string> SummaryLines
    {
        get
        {
            var lines = new List<string>
            {
                Platform.DisplayName + (Platform.Version is { Length: > 0 } v ? " " + v : string.Empty),
                Platform.Architecture,
                "RID: " + Platform.RuntimeIdentifier,
                "Host: " + Platform.HostName
            };

            if (!Platform.IsSupported)
            {
                lines.Add("This platform is not supported by the Alpha deployment: only win-x64 and linux-x64 are.");
            }

            lines.Add("DrareTor: " + AgentStateText);
            lines.Add(IsElevated
                ? "Elevation: OK"
                : "Elevation: the account cannot install a service without elevation");
            lines.Add(MissingPrerequisites.Count == 0
                ? "Prerequisites: OK (" + string.Join(", ", SatisfiedPrerequisites) + ")"
                : "Prerequisites missing: " + string.Join(", ", MissingPrerequisites));

            return lines;
        }
    }
}

/// <summary>
/// The output of the remote platform probe script and how to read it.
///
/// The line that starts with the platform marker carries the platform description as compact JSON;
/// all other lines are ignored.
/// </summary>
public static class RemotePlatformProbe
{
    /// <summary>Marker line with the platform description as compact JSON.</summary>
    public const string PlatformMarker = "DRARETOR-PLATFORM";

    /// <summary>Windows detection marker (<c>uname</c> is absent on Windows).</summary>
    public const string WindowsMarker = "DRARETOR-WINDOWS";

    /// <summary>Posix detection marker (the result of the <c>uname</c> check).</summary>
    public const string PosixMarker = "DRARETOR-POSIX";

    /// <summary>
    /// Platform description as served from the marker line.
    /// </summary>
    private sealed record RemotePlatformPayload(
        string? Os,
        string? Arch,
        string? Host,
        string? Display,
        string? Version,
        bool Elevated,
        string? AgentService,
        bool InstallDirExists,
        string? EngineReleaseId,
        string? Satisfied,
        string? Missing);

    private static readonly System.Text.Json.JsonSerializerOptions PayloadOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    /// <summary>Reads the probe script output and the platform description from the JSON marker line.</summary>
    public static RemoteNodeProbe Parse(string standardOutput)
    {
        ArgumentNullException.ThrowIfNull(standardOutput);

        var platformLine = standardOutput.Split('\n')
            .Select(item => item.Trim())
            .FirstOrDefault(item => item.StartsWith(PlatformMarker, StringComparison.Ordinal))
            ?? throw new System.IO.InvalidDataException("The node did not answer with a platform description.");
        var payload = System.Text.Json.JsonSerializer.Deserialize<RemotePlatformPayload>(
                          platformLine.Substring(PlatformMarker.Length).Trim(),
                          PayloadOptions)
                      ?? throw new System.IO.InvalidDataException("The platform description from the node was empty.");

        var operatingSystem = payload.Os?.Trim().ToLowerInvariant() switch
        {
            "windows" => RemoteOperatingSystemKind.Windows,
            "linux" => RemoteOperatingSystemKind.Linux,
            _ => RemoteOperatingSystemKind.Unknown
        };
        var architecture = NormalizeArchitecture(payload.Arch) ?? payload.Arch ?? string.Empty;

        var platform = new RemotePlatform(
            operatingSystem,
            architecture,
            operatingSystem == RemoteOperatingSystemKind.Unknown
                ? string.Empty
                : BuildRuntimeIdentifier(operatingSystem, architecture),
            payload.Host ?? string.Empty,
            payload.Display ?? (operatingSystem == RemoteOperatingSystemKind.Unknown
                ? "Unknown"
                : operatingSystem.ToString()),
            string.IsNullOrWhiteSpace(payload.Version) ? null : payload.Version);

        var drareTorInstalled =
            (!string.IsNullOrEmpty(payload.AgentService)) || payload.InstallDirExists;

        return new RemoteNodeProbe(
            platform,
            drareTorInstalled,
            string.IsNullOrWhiteSpace(payload.EngineReleaseId) ? null : payload.EngineReleaseId,
            string.IsNullOrWhiteSpace(payload.AgentService) ? null : payload.AgentService,
            payload.Elevated,
            SplitList(payload.Satisfied),
            SplitList(payload.Missing));
    }

    private static IReadOnlyList<string> SplitList(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Normalizes a raw architecture token; returns null for an unknown one.</summary>
    public static string? NormalizeArchitecture(string? raw)
    {
        return raw?.Trim().ToLowerInvariant() switch
        {
            "x64" or "amd64" or "x86_64" => "x64",
            "arm64" or "aarch64" => "arm64",
            _ => null
        };
    }

    /// <summary>E.g. win-x64, linux-arm64 — what the engine bundle is published as.</summary>
    public static string BuildRuntimeIdentifier(RemoteOperatingSystemKind os, string architecture)
    {
        return os switch
        {
            RemoteOperatingSystemKind.Windows => "win-" + architecture,
            RemoteOperatingSystemKind.Linux => "linux-" + architecture,
            _ => string.Empty
        };
    }

    /// <summary>Maps the build target's operating system to the probe's operating system kind.</summary>
    public static RemoteOperatingSystemKind ToKind(ProjectModel.RuntimeTargetOperatingSystem os) => os switch
    {
        ProjectModel.RuntimeTargetOperatingSystem.Windows => RemoteOperatingSystemKind.Windows,
        ProjectModel.RuntimeTargetOperatingSystem.Linux => RemoteOperatingSystemKind.Linux,
        _ => RemoteOperatingSystemKind.Unknown
    };

    /// <summary>
    /// The runtime identifier the engine bundle is published as, straight from the build target.
    /// Null when the target is unknown or its architecture is not one of the supported two.
    /// </summary>
    public static string? RuntimeIdentifierFor(ProjectModel.RuntimeTargetDefinition target)
    {
        var os = ToKind(target.OperatingSystem);
        if (os == RemoteOperatingSystemKind.Unknown)
        {
            return null;
        }
        var architecture = target.Architecture switch
        {
            ProjectModel.RuntimeTargetArchitecture.X64 => "x64",
            ProjectModel.RuntimeTargetArchitecture.Arm64 => "arm64",
            _ => null
        };
        return architecture is null ? null : BuildRuntimeIdentifier(os, architecture);
    }
}
