/*
 * Manages the agent's files under the data directory. The constructor creates the four working
 * directories. JSON reads give null for a missing file, and all writes pass through one gate and a
 * temporary file before being moved into place. For a snapshot, PrepareOperationalSnapshotAsync
 * checks free space, CreateOperationalSnapshotAsync copies the data and then writes snapshot.json,
 * and RestoreOperationalSnapshotAsync builds a fresh copy beside the live directory before
 * swapping it in. Ids must pass IsValidId before they become part of a path, and the prune methods
 * delete every directory they do not retain.
 */
using System.Text.Json;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// The agent's on-disk state below the data directory: <c>state.json</c> (current/previous release),
/// <c>releases/&lt;id&gt;/{package.metapkg, release.json}</c>, <c>staging/</c> for uploads, <c>runtime/</c>
/// (the Runtime's own data directory) and <c>snapshots/&lt;id&gt;/</c> (copies of that directory taken
/// while the Runtime is stopped, so an activation can be undone together with its data).
/// </summary>
public sealed class RuntimeAgentStateStore
{
    /// <summary>
    /// A 64 MiB margin on top of the data size; for example, 100 MiB of Runtime data needs 164 MiB
    /// free.
    /// </summary>
    private const long SnapshotReserveBytes = 64L * 1024 * 1024;

    private readonly RuntimeAgentOptions _options;
    private readonly IRuntimeStorageCapacityProvider _capacity;
    /// <summary>
    /// Serialises every JSON write made through this instance, so two writes of the same file never
    /// share its .tmp file at once.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public RuntimeAgentStateStore(RuntimeAgentOptions options, IRuntimeStorageCapacityProvider? capacity = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // This drive-based provider is used when the caller passes none.
        _capacity = capacity ?? new DriveInfoRuntimeStorageCapacityProvider();
        // Creating the directories up front lets later enumerations run without existence checks,
        // because enumerating a missing directory throws.
        Directory.CreateDirectory(StagingDirectory);
        Directory.CreateDirectory(ReleasesDirectory);
        Directory.CreateDirectory(SnapshotsDirectory);
        Directory.CreateDirectory(RuntimeDataDirectory);
    }

    /// <summary>The Runtime child's <c>--data</c> directory (runtime.db, security, logs).</summary>
    public string RuntimeDataDirectory => Path.Combine(_options.DataDirectory, "runtime");

    /// <summary>Where uploads are streamed before they are verified.</summary>
    public string StagingDirectory => Path.Combine(_options.DataDirectory, "staging");

    private string ReleasesDirectory => Path.Combine(_options.DataDirectory, "releases");

    private string SnapshotsDirectory => Path.Combine(_options.DataDirectory, "snapshots");

    private string StatePath => Path.Combine(_options.DataDirectory, "state.json");

    /// <summary>
    /// CheckId throws on an id with anything but ASCII letters, digits, '-' or '_', so no id can
    /// reach outside the releases directory.
    /// </summary>
    public string GetReleaseDirectory(string id) => Path.Combine(ReleasesDirectory, CheckId(id));

    public string GetPackagePath(string id) => Path.Combine(GetReleaseDirectory(id), "package.metapkg");

    /// <summary>
    /// A missing state.json, or one holding only null, yields an empty state built from the
    /// configured HMI URLs.
    /// </summary>
    public async Task<RuntimeAgentPersistentState> ReadAsync(CancellationToken cancellationToken = default) =>
        await ReadJsonAsync<RuntimeAgentPersistentState>(StatePath, cancellationToken)
        ?? RuntimeAgentPersistentState.Empty(_options.HmiUrls);

    public Task WriteAsync(RuntimeAgentPersistentState state, CancellationToken cancellationToken = default) =>
        WriteJsonAsync(StatePath, state, cancellationToken);

    /// <summary>All staged releases, newest first.</summary>
    public async Task<IReadOnlyList<RuntimeReleaseDescriptor>> ReadReleasesAsync(CancellationToken cancellationToken = default)
    {
        var releases = new List<RuntimeReleaseDescriptor>();
        // A directory without a readable release.json is skipped, not reported.
        foreach (var directory in Directory.EnumerateDirectories(ReleasesDirectory))
        {
            if (await ReadJsonAsync<RuntimeReleaseDescriptor>(Path.Combine(directory, "release.json"), cancellationToken) is { } release)
            {
                releases.Add(release);
            }
        }

        return releases.OrderByDescending(release => release.StagedAtUtc).ToArray();
    }

    public async Task<RuntimeReleaseDescriptor?> ReadReleaseAsync(string id, CancellationToken cancellationToken = default)
    {
        // An invalid id gives null here, whereas GetReleaseDirectory throws on one.
        if (!IsValidId(id))
        {
            return null;
        }

        var release = await ReadJsonAsync<RuntimeReleaseDescriptor>(Path.Combine(GetReleaseDirectory(id), "release.json"), cancellationToken);
        // A descriptor whose package file has since disappeared is treated as absent.
        return release is not null && File.Exists(release.PackagePath) ? release : null;
    }

    public Task WriteReleaseAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        // The directory must exist first, because WriteJsonAsync does not create it.
        Directory.CreateDirectory(GetReleaseDirectory(release.Id));
        return WriteJsonAsync(Path.Combine(GetReleaseDirectory(release.Id), "release.json"), release, cancellationToken);
    }

    /// <summary>Keeps the current and previous release and the newest others up to <paramref name="keep"/> in all.</summary>
    public async Task PruneProjectReleasesAsync(string? current, string? previous, int keep)
    {
        // Current and previous are kept even when keep is smaller, and other releases are added
        // newest first until the count reaches keep. Example: keep 3, current A, previous B,
        // releases C, A, D → {A, B, C}, and D is deleted.
        var releases = await ReadReleasesAsync();
        var retained = new HashSet<string>(StringComparer.Ordinal);
        if (current is not null) retained.Add(current);
        if (previous is not null) retained.Add(previous);
        foreach (var release in releases)
        {
            if (retained.Count >= keep) break;
            retained.Add(release.Id);
        }

        foreach (var directory in Directory.EnumerateDirectories(ReleasesDirectory))
        {
            // Directories are matched by name against release ids, so one without a release.json
            // is never retained and is deleted.
            if (!retained.Contains(Path.GetFileName(directory)))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    /// <summary>Measures the Runtime data and refuses when the volume cannot hold a copy of it.</summary>
    internal Task<RuntimeOperationalSnapshotPlan> PrepareOperationalSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Sums the sizes of every file, in all subdirectories.
        long size = Directory.EnumerateFiles(RuntimeDataDirectory, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        long required = size + SnapshotReserveBytes;
        // Free space is asked for at the snapshots directory, because the copy will land there.
        long available = _capacity.GetAvailableFreeSpace(SnapshotsDirectory);
        if (available < required)
        {
            // MB figures use integer division, so they round down.
            throw new InvalidOperationException(
                $"Not enough free space for the operational-data snapshot: {required / (1024 * 1024)} MB needed, {available / (1024 * 1024)} MB available.");
        }

        return Task.FromResult(new RuntimeOperationalSnapshotPlan(size, required, available));
    }

    /// <summary>Copies the (stopped) Runtime's data directory into a new snapshot.</summary>
    internal async Task<RuntimeOperationalSnapshot> CreateOperationalSnapshotAsync(string? sourceReleaseId, string targetReleaseId, RuntimeOperationalSnapshotPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The timestamp (15 characters), a dash and 32 hex digits are cut to 24 characters: the
        // timestamp, the dash and the first 8 hex digits. Every character passes IsValidId. A
        // missing source release is stored as an empty string.
        var snapshot = new RuntimeOperationalSnapshot($"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24], sourceReleaseId ?? string.Empty, targetReleaseId, DateTimeOffset.UtcNow);
        var directory = Path.Combine(SnapshotsDirectory, snapshot.Id);
        try
        {
            // The data is copied before snapshot.json is written, so a snapshot.json exists only
            // after a complete copy. On any failure, including cancellation, the partial directory
            // is removed and the exception rethrown.
            CopyDirectory(RuntimeDataDirectory, Path.Combine(directory, "data"), cancellationToken);
            await WriteJsonAsync(Path.Combine(directory, "snapshot.json"), snapshot, cancellationToken);
        }
        catch
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
            throw;
        }

        return snapshot;
    }

    /// <summary>
    /// An invalid id yields null rather than an exception.
    /// </summary>
    public Task<RuntimeOperationalSnapshot?> ReadOperationalSnapshotAsync(string id, CancellationToken cancellationToken = default) =>
        IsValidId(id)
            ? ReadJsonAsync<RuntimeOperationalSnapshot>(Path.Combine(SnapshotsDirectory, id, "snapshot.json"), cancellationToken)
            : Task.FromResult<RuntimeOperationalSnapshot?>(null);

    /// <summary>Replaces the Runtime data directory with the snapshot's copy; the snapshot itself stays.</summary>
    public Task RestoreOperationalSnapshotAsync(RuntimeOperationalSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var source = Path.Combine(SnapshotsDirectory, CheckId(snapshot.Id), "data");
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException($"Operational-data snapshot '{snapshot.Id}' has no data.");
        }

        // The new copy is built beside the live directory under a unique name, so the live data
        // stays untouched until the copy is complete.
        var incoming = RuntimeDataDirectory + ".restore-" + Guid.NewGuid().ToString("N");
        var outgoing = RuntimeDataDirectory + ".replaced-" + Guid.NewGuid().ToString("N");
        CopyDirectory(source, incoming, cancellationToken);
        if (Directory.Exists(RuntimeDataDirectory))
        {
            // The old directory is moved aside, not deleted, so the data is not gone before its
            // replacement is in place.
            Directory.Move(RuntimeDataDirectory, outgoing);
        }

        Directory.Move(incoming, RuntimeDataDirectory);
        if (Directory.Exists(outgoing))
        {
            Directory.Delete(outgoing, recursive: true);
        }
        return Task.CompletedTask;
    }

    /// <summary>Removes every snapshot except <paramref name="retainedId"/>.</summary>
    public Task PruneOperationalSnapshotsAsync(string? retainedId)
    {
        // A null retainedId matches no directory, so every snapshot is deleted.
        foreach (var directory in Directory.EnumerateDirectories(SnapshotsDirectory))
        {
            if (!string.Equals(Path.GetFileName(directory), retainedId, StringComparison.Ordinal))
            {
                Directory.Delete(directory, recursive: true);
            }
        }

        return Task.CompletedTask;
    }

    public Task DeleteOperationalSnapshotAsync(string id)
    {
        // An invalid id throws. A snapshot that is already gone is no error.
        var directory = Path.Combine(SnapshotsDirectory, CheckId(id));
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Directories are created first, so empty subdirectories are copied too. File.Copy without
    /// overwrite throws if a target file exists, so the target is expected to be new. Cancellation
    /// is checked before each file.
    /// </summary>
    private static void CopyDirectory(string source, string target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
        }
    }

    /// <summary>
    /// Returns null for a missing file. Reads use the same serializer options as writes.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, AgentSecretHasher.JsonOptions, cancellationToken);
    }

    /// <summary>
    /// The file at path keeps its old contents until the finished temporary file is moved over it,
    /// so a reader never sees a half-written file.
    /// </summary>
    private async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, AgentSecretHasher.JsonOptions), cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Null or whitespace fails. Only ASCII letters, digits, '-' and '_' are allowed, which rules
    /// out dots and path separators.
    /// </summary>
    private static bool IsValidId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private static string CheckId(string id) =>
        IsValidId(id) ? id : throw new InvalidOperationException($"'{id}' is not a valid release or snapshot id.");
}
