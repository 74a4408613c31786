/*
 * Writes diagnostic events to local daily files, one JSON object per line, after redacting
 * sensitive text. Information, Warning and Error all pass through Write, which sanitizes every
 * string and property value and serializes the entry. Under a lock, Write then creates the
 * directory, appends the line to the file chosen by ResolveLogPath, and prunes old files. Any
 * exception on that path is swallowed. StudioDiagnostics holds one shared log whose folder comes
 * from the first enabled path profile, and StartSession records version and environment details
 * into it.
 */
using System.IO;
using DrareTor.Studio.Experimental;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DrareTor.Studio.Services;

/// <summary>Immutable redacted record written for one diagnostic event.</summary>
public sealed record StudioDiagnosticEntry(
    DateTimeOffset TimestampUtc,
    string SessionId,
    StudioDiagnosticLevel Level,
    string Category,
    string EventName,
    string Message,
    string? ProjectId,
    IReadOnlyDictionary<string, string> Properties,
    string? Exception);

/// <summary>Local, size-bounded JSON-lines diagnostic log. It never opens a network or telemetry channel.</summary>
public sealed partial class StudioDiagnosticLog
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; once the day's base file reaches this size,
    /// ResolveLogPath switches to a time-stamped file name.
    /// </summary>
    private const long MaximumFileBytes = 5 * 1024 * 1024;
    /// <summary>
    /// PruneLogs keeps this many of the most recently written studio-*.jsonl files and deletes the
    /// rest.
    /// </summary>
    private const int RetainedFiles = 10;
    private readonly string _directory;
    private readonly string _sessionId;
    /// <summary>
    /// Only directory creation, the append and pruning run under this lock; redaction and
    /// serialization happen before it is taken.
    /// </summary>
    private readonly object _gate = new();

    public StudioDiagnosticLog(string? directory = null, string? sessionId = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrareTor", "Studio", "logs");
        // The "N" format gives 32 hex digits with no hyphens, and every entry from this instance
        // carries the same id.
        _sessionId = sessionId ?? Guid.NewGuid().ToString("N");
    }

    public string DirectoryPath => _directory;
    public string SessionId => _sessionId;
    /// <summary>
    /// Recomputed on each read, so the value can change at midnight or after the base file grows
    /// past the size limit.
    /// </summary>
    public string CurrentLogPath => ResolveLogPath();

    public void Information(string category, string eventName, string message, string? projectId = null, IReadOnlyDictionary<string, object?>? properties = null)
        => Write(StudioDiagnosticLevel.Information, category, eventName, message, projectId, properties, null);

    public void Warning(string category, string eventName, string message, string? projectId = null, IReadOnlyDictionary<string, object?>? properties = null)
        => Write(StudioDiagnosticLevel.Warning, category, eventName, message, projectId, properties, null);

    public void Error(string category, string eventName, string message, Exception? exception = null, string? projectId = null, IReadOnlyDictionary<string, object?>? properties = null)
        => Write(StudioDiagnosticLevel.Error, category, eventName, message, projectId, properties, exception);

    private void Write(
        StudioDiagnosticLevel level,
        string category,
        string eventName,
        string message,
        string? projectId,
        IReadOnlyDictionary<string, object?>? properties,
        Exception? exception)
    {
        // Logging must never turn a successful Studio workflow into a failure.
        try
        {
            // Values under keys matched by IsSensitiveKey are replaced outright; all other values
            // are converted to strings and sanitized, and a null value stays null.
            var safeProperties = (properties ?? new Dictionary<string, object?>()).ToDictionary(
                pair => pair.Key,
                pair => IsSensitiveKey(pair.Key) ? "[REDACTED]" : Sanitize(pair.Value?.ToString()),
                StringComparer.Ordinal);
            // exception.ToString includes the stack trace and any inner exceptions, so all of that
            // text is sanitized too.
            var entry = new StudioDiagnosticEntry(DateTimeOffset.UtcNow, _sessionId, level,
                Sanitize(category) ?? string.Empty, Sanitize(eventName) ?? string.Empty,
                Sanitize(message) ?? string.Empty, Sanitize(projectId), safeProperties,
                exception is null ? null : Sanitize(exception.ToString()));
            var line = JsonSerializer.Serialize(entry);
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                // The path is resolved inside the lock, so concurrent writers agree on the
                // rollover file.
                File.AppendAllText(ResolveLogPath(), line + Environment.NewLine);
                // Pruning after every append keeps the file count bounded; the file just written
                // has the newest write time, so it is not removed.
                PruneLogs();
            }
        }
        catch
        {
            // Recovery of the diagnostics infrastructure itself is intentionally silent.
        }
    }

    private string ResolveLogPath()
    {
        // The file name uses the local date, while entries carry UTC timestamps.
        var date = DateTimeOffset.Now.ToString("yyyyMMdd");
        var path = Path.Combine(_directory, $"studio-{date}.jsonl");
        // A missing or undersized base file is used directly; once it reaches the limit, writes
        // made within the same second share one HHmmss file, and each new second starts another
        // file.
        if (!File.Exists(path) || new FileInfo(path).Length < MaximumFileBytes)
        {
            return path;
        }

        return Path.Combine(_directory, $"studio-{date}-{DateTimeOffset.Now:HHmmss}.jsonl");
    }

    private void PruneLogs()
    {
        // Files are ordered by last write time rather than by name, so rollover files within one
        // day are ranked correctly.
        foreach (var file in new DirectoryInfo(_directory)
            .EnumerateFiles("studio-*.jsonl")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(RetainedFiles))
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // A file that cannot be deleted now can be pruned by a later write.
            }
        }
    }

    /// <summary>
    /// This is a case-insensitive substring test, so keys such as "apiToken" or "ClientSecretId"
    /// are also redacted.
    /// </summary>
    private static bool IsSensitiveKey(string key)
        => key.Contains("password", StringComparison.OrdinalIgnoreCase) ||
           key.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
           key.Contains("token", StringComparison.OrdinalIgnoreCase) ||
           key.Contains("authorization", StringComparison.OrdinalIgnoreCase) ||
           key.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
           key.Contains("privatekey", StringComparison.OrdinalIgnoreCase);

    internal static string? Sanitize(string? value)
    {
        // Null and empty values are returned unchanged, which is why Write adds ?? string.Empty
        // for required fields.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = UriUserInfoPattern().Replace(value, "$1[REDACTED]@");
        // "Password = abc;x" becomes "Password=[REDACTED];x"; the key keeps its original casing,
        // and the value ends at whitespace, a semicolon or a comma.
        value = SecretAssignmentPattern().Replace(value, "$1=[REDACTED]");
        // This pattern handles header-style text such as "Authorization: Bearer xyz", which the
        // assignment pattern misses because it needs "=".
        value = BearerPattern().Replace(value, "Bearer [REDACTED]");
        return value;
    }

    [GeneratedRegex(@"(\b(?:https?|opc\.tcp|ssh)://)[^\s/@:]+(?::[^\s/@]*)?@", RegexOptions.IgnoreCase)]
    private static partial Regex UriUserInfoPattern();

    [GeneratedRegex(@"\b(password|secret|token|authorization|privateKey)\s*=\s*[^\s;,]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretAssignmentPattern();

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();
}

/// <summary>Process-wide diagnostic log and session start entry.</summary>
public static class StudioDiagnostics
{
    public static void StartSession()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        // The process id is stored through ToString like any other property value.
        Current.Information("Application", "SessionStarted", "DrareTor Studio session started.", null, new Dictionary<string, object?>
        {
            ["version"] = version,
            ["distribution"] = StudioReleaseProfile.IsStudioOnlyPreview ? "StudioOnlyPreview" : "Standard",
            ["os"] = Environment.OSVersion.VersionString,
            ["framework"] = Environment.Version.ToString(),
            ["processId"] = Environment.ProcessId
        });
    }

    /// <summary>
    /// Folder precedence: the fluid shell settings when that profile is enabled, then the
    /// floating-proof settings in developer mode, then the release profile settings.
    /// </summary>
    public static StudioDiagnosticLog Current { get; } = new(
        FluidShellPaths.Enabled ? Path.Combine(FluidShellPaths.SettingsDirectory, "logs") :
        FloatingProofPaths.DeveloperMode ? Path.Combine(FloatingProofPaths.SettingsDirectory, "logs") :
        Path.Combine(StudioReleaseProfile.SettingsDirectory, "logs"));
}
