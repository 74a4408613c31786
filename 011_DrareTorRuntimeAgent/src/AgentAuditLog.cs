/*
 * Appends audit records as single-line JSON to one file in the configured directory and reads the
 * newest of them back. Before each append the file is moved to a ".1" archive if it has reached
 * the size cap, and any older archive is deleted, so only one archive is kept. Appends, rotation
 * and reads all take the same lock, so within one instance a read never sees a half-moved file.
 * After each open for append, file access is narrowed to the owner on non-Windows systems.
 */
using System.Text.Json;

namespace DrareTor.Runtime.Agent;

public sealed class AgentAuditLog
{
    /// <summary>
    /// 10 MiB, i.e. 10,485,760 bytes; the file is rotated once it reaches this size, checked before
    /// the next append.
    /// </summary>
    public const long DefaultMaxBytes = 10L * 1024 * 1024;

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly object _sync = new();

    public AgentAuditLog(string directory, long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Resolved once here, so a later change of the process working directory does not move the
        // log.
        _directory = Path.GetFullPath(directory);
        // Not validated: with zero or a negative cap, every append to an existing file rotates it
        // first.
        _maxBytes = maxBytes;
    }

    public string FilePath => Path.Combine(_directory, "agent-audit.jsonl");

    public async ValueTask RecordAsync(
        string? credentialId,
        string? credentialName,
        string action,
        string? target,
        int statusCode,
        string? detail,
        CancellationToken cancellationToken = default) =>
        await RecordAsync(
            new AgentAuditRecord(
                DateTimeOffset.UtcNow,
                credentialId,
                credentialName,
                action,
                target,
                statusCode,
                detail),
            cancellationToken);

    public async ValueTask RecordAsync(AgentAuditRecord record, CancellationToken cancellationToken = default)
    {
        // Creating a directory that already exists does nothing, so this can run outside the lock
        // on every call.
        Directory.CreateDirectory(_directory);
        lock (_sync)
        {
            // The size check runs before the line is written, so the file can exceed the cap by
            // the one line that crosses it; at 10,485,700 bytes a 200-byte line is still appended,
            // and the next call moves the file.
            Rotate();
            using var stream = new FileStream(
                FilePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.Asynchronous);
            // Applied on every append, so a file that this open has just created is narrowed as
            // well.
            RestrictToOwner(FilePath);
            using var writer = new StreamWriter(stream);
            // LineJsonOptions does not indent, so each record stays on one line, which Read's
            // newline split depends on.
            writer.WriteLine(JsonSerializer.Serialize(record, AgentSecretHasher.LineJsonOptions));
            writer.Flush();
        }
        // All work happens synchronously inside the lock, because a lock body cannot await; this
        // only satisfies the async signature.
        await ValueTask.CompletedTask;
    }

    /// <summary>Reads the newest audit records (at most 1000), oldest first; unreadable lines are skipped.</summary>
    public IReadOnlyList<AgentAuditRecord> Read(int limit)
    {
        // A value of 0 or below becomes 1, and 5000 becomes 1000.
        limit = Math.Clamp(limit, 1, 1000);
        string[] lines;
        lock (_sync)
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }

            // ReadWrite sharing lets this open succeed while another handle still has the file
            // open for writing.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Only the current file is read, not the ".1" archive; TrimEntries also strips the
            // '\r' left by CRLF line endings.
            lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        var records = new List<AgentAuditRecord>(Math.Min(limit, lines.Length));
        // Lines are cut to the limit before parsing, so skipped lines shrink the result; a limit
        // of 10 with one torn line among the last ten returns 9 records.
        foreach (var line in lines.TakeLast(limit))
        {
            try
            {
                // A line holding the literal null parses without error but fails this pattern and
                // is skipped.
                if (JsonSerializer.Deserialize<AgentAuditRecord>(line, AgentSecretHasher.LineJsonOptions) is { } record)
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
                // A torn last line (crash during append) is not a reason to hide the rest.
            }
        }

        return records;
    }

    private void Rotate()
    {
        var current = new FileInfo(FilePath);
        // Rotation happens at or above the cap, not only above it.
        if (!current.Exists || current.Length < _maxBytes)
        {
            return;
        }

        var archived = FilePath + ".1";
        if (File.Exists(archived))
        {
            File.Delete(archived);
        }

        // The move does not overwrite, which is why any existing archive is deleted first.
        File.Move(FilePath, archived);
    }

    // Tighten access on POSIX where the platform exposes a file mode; Windows
    // is left unchanged.
    private static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or PlatformNotSupportedException)
        {
            // Best effort.
        }
    }
}
