using DrareTor.Agent.Contracts;
using System.ComponentModel;
using System.Diagnostics;

namespace DrareTor.Agent.Connector;

internal sealed record BridgeRecord(
    string InstanceId,
    int ProcessId,
    string Endpoint,
    string Secret,
    string ProjectId,
    string ProjectPath,
    string ContextToken,
    DateTimeOffset StartedAtUtc,
    string? WorkspaceRoot = null)
{
    private static readonly TimeSpan PidReuseSlack = TimeSpan.FromMinutes(1);

    // Records without a published workspace fall back to the opened
    // project file's folder.
    public string EffectiveWorkspaceRoot => string.IsNullOrWhiteSpace(WorkspaceRoot)
        ? AgentWorkspacePath.RootOfProjectFile(ProjectPath)
        : WorkspaceRoot!;

    public bool HasWorkspace(string? workspaceRoot)
        => AgentWorkspacePath.AreSame(EffectiveWorkspaceRoot, workspaceRoot);

    public bool LooksAlive()
    {
        if (ProcessId <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            // PIDs are recycled: a process that started after the record was
            // written cannot be the bridge that wrote it.
            return process.StartTime.ToUniversalTime() <= StartedAtUtc.UtcDateTime + PidReuseSlack;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or Win32Exception)
        {
            return false;
        }
    }

    // Only loopback http endpoints are honoured, even if a record is
    // tampered with.
    public bool IsLoopback(out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp) return false;
        if (!uri.IsLoopback) return false;
        endpoint = uri;
        return true;
    }
}
