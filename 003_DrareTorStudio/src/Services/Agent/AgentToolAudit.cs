using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// What one agent tool call did. Serialisable straight into an audit record;
/// argument and result <b>values</b> are deliberately not among the fields —
/// they can carry credentials or process data.
/// </summary>
public sealed record AgentToolCall(
    string SessionId,
    string ClientName,
    string ToolName,
    DateTimeOffset TimestampUtc,
    double DurationMs,
    bool Success,
    string? ChangeSetId,
    string? ErrorCategory);

/// <summary>
/// An append-only record of agent tool calls.
///
/// Kept in memory and optionally mirrored to a file, so a crash loses nothing.
/// </summary>
public sealed class AgentToolAudit
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string? _path;
    private readonly List<AgentToolCall> _calls = new();

    public AgentToolAudit(string? path = null)
    {
        _path = path;
    }

    public static AgentToolAudit Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DrareTor", "agent-audit.jsonl"));

    public IReadOnlyList<AgentToolCall> Calls => _calls;

    public void Record(AgentToolCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        _calls.Add(call);

        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(call, JsonOptions) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The audit trail is best-effort; it must never fail a tool call.
        }
    }
}
