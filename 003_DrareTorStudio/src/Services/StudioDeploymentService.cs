/*
 * Manages this machine's runtime through file copies and sc.exe. BuildReleaseAsync stages a
 * package and the runtime program in a timestamped release folder. InstallOrUpdateAsync stops the
 * service, backs up and replaces current/, then registers and starts the service. RestoreAsync and
 * RollbackAsync copy a backup back into current/. Each public operation runs inside RunAsync,
 * which collects log lines, turns expected I/O, access, process and invalid-operation errors into
 * a failed result, and writes one log file per call. InspectAsync gathers release validity,
 * service state, port listeners and backups into the actions the caller may offer. Service
 * handling happens on Windows only and is skipped elsewhere.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using Path = System.IO.Path;

namespace DrareTor.Studio.Services;

/// <summary>
/// Local release deployment: builds a release folder (the package and the runtime program), installs it as this
/// machine's runtime (a Windows service on Windows), and keeps backups to roll back to or restore.
/// Layout under <see cref="RuntimeRoot"/>: <c>current/</c> (the installed release), <c>data/</c> (kept across
/// updates), <c>backups/&lt;stamp&gt;/</c> and <c>logs/</c>.
/// </summary>
public sealed class StudioDeploymentService
{
    /// <summary>
    /// The same name is used to create, configure, query, stop and start the service through
    /// sc.exe.
    /// </summary>
    public const string ServiceName = "DrareTorRuntime";
    private const string ReleaseFile = "release.json";
    private const string PackageFile = "project.metapkg";

    private readonly string _releaseRoot;
    private readonly string? _runtimeDirectory;

    /// <param name="runtimeRoot">Where releases are installed; by default %ProgramData%/DrareTor/Runtime.</param>
    /// <param name="releaseRoot">Where releases are built; by default under the Studio's settings folder.</param>
    /// <param name="runtimeDirectory">The runtime program's folder copied into each release; by default the Studio's runtime folder.</param>
    public StudioDeploymentService(string? runtimeRoot = null, string? releaseRoot = null, string? runtimeDirectory = null)
    {
        RuntimeRoot = runtimeRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrareTor", "Runtime");
        _releaseRoot = releaseRoot ?? Path.Combine(StudioReleaseProfile.SettingsDirectory, "releases");
        _runtimeDirectory = runtimeDirectory ?? Path.Combine(AppContext.BaseDirectory, "runtime");
    }

    public string RuntimeRoot { get; }
    private string CurrentDirectory => Path.Combine(RuntimeRoot, "current");
    private string BackupDirectory => Path.Combine(RuntimeRoot, "backups");
    private string LogDirectory => Path.Combine(RuntimeRoot, "logs");

    /// <summary>Copies the built package and the runtime program into a new release folder.</summary>
    public Task<DeploymentOperationResult> BuildReleaseAsync(string packagePath, string projectId, CancellationToken cancellationToken = default) =>
        RunAsync("build-release", async log =>
        {
            if (!File.Exists(packagePath)) return new DeploymentOperationResult(false, $"The package '{packagePath}' was not found.", Stage: "package");
            // The release id is the project id plus the UTC time to the second, so two builds of
            // one project in the same second share a folder and the later copy overwrites the
            // package.
            var releaseId = $"{projectId}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            var directory = Path.Combine(_releaseRoot, releaseId);
            Directory.CreateDirectory(directory);
            File.Copy(packagePath, Path.Combine(directory, PackageFile), overwrite: true);
            // Without a runtime folder the build still succeeds, but the release then holds only
            // the package and release.json.
            if (_runtimeDirectory is not null && Directory.Exists(_runtimeDirectory))
            {
                CopyDirectory(_runtimeDirectory, Path.Combine(directory, "runtime"));
            }
            else
            {
                log($"No runtime program at '{_runtimeDirectory}'; the release holds the package only.");
            }

            // InspectRelease later reads the releaseId from this file to decide whether a folder
            // is a valid release.
            await File.WriteAllTextAsync(
                Path.Combine(directory, ReleaseFile),
                JsonSerializer.Serialize(new { releaseId, projectId, createdUtc = DateTimeOffset.UtcNow }),
                cancellationToken);
            log($"Release {releaseId} written to {directory}.");
            return new DeploymentOperationResult(true, $"Release {releaseId} is ready.", directory, "release");
        });

    /// <summary>Installs <paramref name="releaseDirectory"/> as the current runtime, backing the previous one up.</summary>
    public Task<DeploymentOperationResult> InstallOrUpdateAsync(string releaseDirectory, string host, int port, CancellationToken cancellationToken = default) =>
        RunAsync("install", async log =>
        {
            // An invalid release is refused before the service or current/ is touched.
            var release = InspectRelease(releaseDirectory);
            if (!release.IsValid) return new DeploymentOperationResult(false, string.Join(" ", release.Problems), releaseDirectory, "release");
            // The service is stopped before current/ is replaced. If it stays running,
            // StopServiceAsync throws and RunAsync reports the failure before anything is deleted.
            var stopped = await StopServiceAsync(log, cancellationToken);
            // The previous install is copied into backups/ before it is deleted; RollbackAsync and
            // RestoreAsync later copy it back from there.
            if (Directory.Exists(CurrentDirectory)) Backup(log);
            if (Directory.Exists(CurrentDirectory)) Directory.Delete(CurrentDirectory, recursive: true);
            CopyDirectory(releaseDirectory, CurrentDirectory);
            // data/ sits beside current/, so deleting current/ never removes it; it is only
            // created here and is not copied.
            Directory.CreateDirectory(Path.Combine(RuntimeRoot, "data"));
            log($"Release {release.ReleaseId} installed in {CurrentDirectory}.");
            var service = await RegisterServiceAsync(log, host, port, cancellationToken);
            // A null from RegisterServiceAsync means the service was registered and started, or
            // was skipped off Windows. A non-null result is a service failure and is returned as
            // is. The stop's exit code is carried into the success result.
            return service ?? new DeploymentOperationResult(true, $"Release {release.ReleaseId} is installed on {host}:{port}.", CurrentDirectory, "installed", stopped?.NativeExitCode);
        });

    /// <summary>
    /// Copies current/ into a new backup without stopping the service.
    /// </summary>
    public Task<DeploymentOperationResult> BackupAsync(CancellationToken cancellationToken = default) =>
        RunAsync("backup", log => Task.FromResult(Directory.Exists(CurrentDirectory)
            ? new DeploymentOperationResult(true, $"Backup {Backup(log)} written.", CurrentDirectory, "backup")
            : new DeploymentOperationResult(false, "No runtime is installed.", Stage: "backup")));

    /// <summary>Returns to the newest backup.</summary>
    public Task<DeploymentOperationResult> RollbackAsync(CancellationToken cancellationToken = default) =>
        ListBackups().FirstOrDefault() is { } newest
            ? RestoreAsync(newest, cancellationToken)
            : Task.FromResult(new DeploymentOperationResult(false, "There is no backup to roll back to.", Stage: "rollback"));

    /// <summary>Makes the backup <paramref name="backupName"/> the current runtime again (the backup itself stays).</summary>
    public Task<DeploymentOperationResult> RestoreAsync(string backupName, CancellationToken cancellationToken = default) =>
        RunAsync("restore", async log =>
        {
            // Path.GetFileName keeps only the last segment of backupName, so only a folder
            // directly under backups/ is looked up.
            var source = Path.Combine(BackupDirectory, Path.GetFileName(backupName));
            if (!Directory.Exists(source)) return new DeploymentOperationResult(false, $"The backup '{backupName}' was not found.", Stage: "restore");
            // A skipped stop (no Windows or no service) lets the restore go ahead, while a stop
            // that fails throws before current/ is deleted.
            await StopServiceAsync(log, cancellationToken);
            if (Directory.Exists(CurrentDirectory)) Directory.Delete(CurrentDirectory, recursive: true);
            CopyDirectory(source, CurrentDirectory);
            log($"Backup {backupName} restored to {CurrentDirectory}.");
            // The service is started but not registered again, so it keeps its stored command
            // line. Off Windows, or when no service exists, started is null and the result carries
            // no exit code.
            var started = await ServiceCommandAsync(log, cancellationToken, "start", ServiceName);
            return new DeploymentOperationResult(true, $"Backup {backupName} is the current runtime.", CurrentDirectory, "restored", started?.NativeExitCode, started?.NativeOutput);
        });

    /// <summary>The release, the service, the listeners on <paramref name="port"/>, the backups and what can be done now.</summary>
    public async Task<DeploymentEnvironmentStatus> InspectAsync(string releaseDirectory, int port, CancellationToken cancellationToken = default)
    {
        var release = InspectRelease(releaseDirectory);
        var service = await InspectServiceAsync(cancellationToken);
        // Every active listener on the port is listed, with process id 0 and no name. Each one is
        // marked as the runtime's own whenever the service is running.
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Where(endpoint => endpoint.Port == port)
            .Select(endpoint => new DeploymentPortListenerStatus(port, endpoint.Address.ToString(), 0, string.Empty, service.State == "RUNNING"))
            .ToArray();
        // An install counts as present only when current/release.json exists.
        var installed = File.Exists(Path.Combine(CurrentDirectory, ReleaseFile));
        var backups = ListBackups();
        // A listener counts as foreign only while the service is not running. For example, a
        // listener on port 8080 blocks install when the service is STOPPED, but not when it is
        // RUNNING.
        var portTaken = listeners.Length > 0 && service.State != "RUNNING";
        return new DeploymentEnvironmentStatus(
            release,
            service,
            listeners,
            installed,
            backups,
            new DeploymentCapabilities(
                release.IsValid && !portTaken,
                !release.IsValid ? string.Join(" ", release.Problems) : portTaken ? $"Port {port} is used by another program." : null,
                installed,
                installed ? null : "No runtime is installed.",
                backups.Count > 0,
                backups.Count > 0 ? null : "There is no backup to roll back to.",
                backups.Count > 0,
                backups.Count > 0 ? null : "There is no backup to restore."));
    }

    public void OpenReleaseDirectory(string directory) => OpenFolder(directory);

    /// <summary>
    /// A path to an existing log file opens that file's folder; anything else opens logs/.
    /// </summary>
    public void OpenLogDirectory(string logPath) => OpenFolder(File.Exists(logPath) ? Path.GetDirectoryName(logPath)! : LogDirectory);

    /// <summary>
    /// A release is valid only when its folder exists, holds project.metapkg, and has a
    /// release.json with a releaseId property; every problem found is collected, not just the
    /// first.
    /// </summary>
    private DeploymentReleaseStatus InspectRelease(string directory)
    {
        var problems = new List<string>();
        string? releaseId = null;
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            problems.Add("Build a release first.");
        }
        else
        {
            if (!File.Exists(Path.Combine(directory, PackageFile))) problems.Add($"The release has no {PackageFile}.");
            try
            {
                // A missing file, malformed JSON and an absent releaseId property all become the
                // same problem.
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, ReleaseFile)));
                releaseId = document.RootElement.GetProperty("releaseId").GetString();
            }
            catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException)
            {
                problems.Add($"The release has no readable {ReleaseFile}.");
            }
        }

        // The directory is reported back even when invalid, so the caller can show what was
        // inspected.
        return new DeploymentReleaseStatus(directory, problems.Count == 0, releaseId, problems);
    }

    /// <summary>
    /// Backup names are fixed-width UTC timestamps, so descending ordinal order puts the newest
    /// first; RollbackAsync takes that first entry.
    /// </summary>
    private IReadOnlyList<string> ListBackups() => Directory.Exists(BackupDirectory)
        ? Directory.GetDirectories(BackupDirectory).Select(Path.GetFileName).OfType<string>().OrderByDescending(name => name, StringComparer.Ordinal).ToArray()
        : [];

    private string Backup(Action<string> log)
    {
        // Millisecond precision keeps two backups made in the same second apart and keeps the
        // names sortable by time.
        var name = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff");
        CopyDirectory(CurrentDirectory, Path.Combine(BackupDirectory, name));
        log($"Backup {name} of {CurrentDirectory} written.");
        return name;
    }

    /// <summary>
    /// Reads the service state and PID from "sc.exe queryex"; any non-zero exit is taken to mean
    /// the service does not exist.
    /// </summary>
    private async Task<DeploymentServiceStatus> InspectServiceAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) return new DeploymentServiceStatus(ServiceName, false, "NOT_SUPPORTED", null, null);
        var query = await RunNativeAsync("sc.exe", cancellationToken, "queryex", ServiceName);
        if (query.ExitCode != 0) return new DeploymentServiceStatus(ServiceName, false, "NOT_INSTALLED", null, null);
        // Field returns the text after the first colon of the first line that starts with the
        // given name, or an empty string.
        string Field(string name) => query.Output.Split('\n').Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith(name, StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim() ?? string.Empty;
        // The STATE value is a numeric code followed by a name, so "4  RUNNING" yields RUNNING; a
        // missing line gives UNKNOWN.
        var state = Field("STATE").Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault() ?? "UNKNOWN";
        // A PID of 0 or text that does not parse becomes null.
        int? processId = int.TryParse(Field("PID"), out var pid) && pid > 0 ? pid : null;
        return new DeploymentServiceStatus(ServiceName, true, state, processId, null);
    }

    private async Task<DeploymentOperationResult?> RegisterServiceAsync(Action<string> log, string host, int port, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            log("The runtime service is registered on Windows only; start the runtime from current/ by hand.");
            return null;
        }

        var program = Path.Combine(CurrentDirectory, "runtime", "DrareTor.Runtime.exe");
        // The service command line fixes the package path, the shared data folder and the listen
        // URL, so a later host or port change needs a new install.
        var binPath = $"\"{program}\" --package \"{Path.Combine(CurrentDirectory, PackageFile)}\" --data \"{Path.Combine(RuntimeRoot, "data")}\" --urls http://{host}:{port}";
        var installed = (await InspectServiceAsync(cancellationToken)).IsInstalled;
        // An existing service is reconfigured in place rather than created again, so repeated
        // installs keep a single service entry.
        var register = installed
            ? await RunNativeAsync("sc.exe", cancellationToken, "config", ServiceName, "binPath=", binPath, "start=", "auto")
            : await RunNativeAsync("sc.exe", cancellationToken, "create", ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", "DrareTor Runtime");
        log(register.Output);
        // A failed registration is returned before any start attempt.
        if (register.ExitCode != 0)
            return new DeploymentOperationResult(false, "The runtime service could not be registered (administrator rights are needed).", CurrentDirectory, "service", register.ExitCode, register.Output);
        var start = await RunNativeAsync("sc.exe", cancellationToken, "start", ServiceName);
        log(start.Output);
        // Null tells InstallOrUpdateAsync that registration and start succeeded, and it then
        // builds its own success result.
        return start.ExitCode == 0
            ? null
            : new DeploymentOperationResult(false, "The runtime service did not start.", CurrentDirectory, "start", start.ExitCode, start.Output);
    }

    private async Task<DeploymentOperationResult?> ServiceCommandAsync(Action<string> log, CancellationToken cancellationToken, params string[] arguments)
    {
        // Returns null without running anything off Windows or when no service is installed, so
        // callers can tell "nothing to do" apart from a failed command.
        if (!OperatingSystem.IsWindows() || !(await InspectServiceAsync(cancellationToken)).IsInstalled) return null;
        var result = await RunNativeAsync("sc.exe", cancellationToken, arguments);
        log(result.Output);
        // A failing sc.exe call comes back as a failed result instead of an exception.
        return new DeploymentOperationResult(result.ExitCode == 0, result.Output, NativeExitCode: result.ExitCode, NativeOutput: result.Output);
    }

    private async Task<DeploymentOperationResult?> StopServiceAsync(Action<string> log, CancellationToken cancellationToken)
    {
        var stop = await ServiceCommandAsync(log, cancellationToken, "stop", ServiceName);
        // Null means there is no service to stop, which both install and restore accept.
        if (stop is null) return null;
        var status = await InspectServiceAsync(cancellationToken);
        // Polls every 250 ms, up to 120 times (about 30 seconds), while the service reports
        // STOP_PENDING.
        for (var attempt = 0; status.State == "STOP_PENDING" && attempt < 120; attempt++)
        {
            await Task.Delay(250, cancellationToken);
            status = await InspectServiceAsync(cancellationToken);
        }

        // Any state other than STOPPED or NOT_INSTALLED after the wait throws, including a stop
        // that sc.exe refused; RunAsync turns that exception into a failed result.
        if (status.State is not ("STOPPED" or "NOT_INSTALLED"))
            throw new InvalidOperationException($"The runtime service could not be stopped (administrator rights are needed). {stop.NativeOutput}");
        return stop;
    }

    private static async Task<(int ExitCode, string Output)> RunNativeAsync(string program, CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{program} did not start.");
        // Both streams are drained while waiting for exit, so a full pipe buffer cannot stall the
        // child process; the output text comes before the error text.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        return (process.ExitCode, (await output + await error).Trim());
    }

    private async Task<DeploymentOperationResult> RunAsync(string operation, Func<Action<string>, Task<DeploymentOperationResult>> body)
    {
        // The logs folder is created before the body runs, so the log file can be written even
        // when the body fails.
        Directory.CreateDirectory(LogDirectory);
        var logPath = Path.Combine(LogDirectory, $"{operation}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.log");
        var lines = new List<string>();
        void Log(string line) => lines.Add($"{DateTimeOffset.UtcNow:O} {line}");
        DeploymentOperationResult result;
        try
        {
            result = await body(Log);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types become a failed result tagged with the operation
            // name; any other exception propagates and no log file is written.
            result = new DeploymentOperationResult(false, exception.Message, Stage: operation);
        }

        Log(result.Message);
        await File.WriteAllLinesAsync(logPath, lines);
        // Every handled result, success or failure, carries the path of its log file.
        return result with { LogPath = logPath };
    }

    /// <summary>
    /// Recreates the folder tree first, empty folders included, then copies each file over any
    /// existing one. It only adds to the destination and never removes files, which is why callers
    /// delete current/ before copying into it.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
        }
    }

    private static void OpenFolder(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
        // Shell execution hands the folder to the system's default handler, and the returned
        // process object is disposed at once.
        Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true })?.Dispose();
    }
}
