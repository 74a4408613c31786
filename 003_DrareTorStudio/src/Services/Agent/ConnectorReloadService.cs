using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>What a requested reload did. Pure data; no UI and no timers.</summary>
public sealed record ConnectorReloadOutcome(
    bool Success,
    int Ended,
    int Failed,
    IReadOnlyList<string> Messages,
    string? Error = null)
{
    /// <summary>The outcome for a reload that had nothing to do.</summary>
    public static ConnectorReloadOutcome Nothing(string message) =>
        new(Success: true, Ended: 0, Failed: 0, Messages: new[] { message });
}

/// <summary>
/// Ends the connectors that no longer match the current build.
/// </summary>
/// <remarks>
/// <para>Each end is reported individually, verified afterwards, and never inferred from an
/// exit code alone.</para>
/// </remarks>
public sealed class ConnectorReloadService
{
    /// <summary>How long to wait for a connector to stop after it was asked.</summary>
    public static readonly TimeSpan GracefulTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long to wait once a connector has been ended directly.</summary>
    public static readonly TimeSpan ForcedTimeout = TimeSpan.FromSeconds(3);

    /// <summary>The connector's executable file name.</summary>
    public const string ExecutableName = "DrareTor.Agent.Connector.exe";

    private readonly Func<string> _agentRoot;
    private readonly Func<string?> _expectedExecutableHash;
    private readonly Action<string, string?>? _log;

    public ConnectorReloadService(
        Func<string> agentRoot,
        Action<string, string?>? log = null,
        Func<string?>? expectedExecutableHash = null)
    {
        _agentRoot = agentRoot ?? throw new ArgumentNullException(nameof(agentRoot));
        _log = log;
        _expectedExecutableHash = expectedExecutableHash ?? (static () => null);
    }

    /// <summary>Reads where the connectors stand now.</summary>
    public ActiveConnectorInspection Inspect() =>
        ActiveConnectorInspector.Inspect(_agentRoot(), _expectedExecutableHash());

    /// <summary>
    /// Ends every connector that does not match the current build and names what happened to
    /// each one. A record that does not name a live connector of ours is left alone rather
    /// than ended blind. Never reports success without verifying each out-of-date record.
    /// </summary>
    public ConnectorReloadOutcome Reload()
    {
        var before = Inspect();

        switch (before.State)
        {
            case ActiveConnectorState.None:
                return ConnectorReloadOutcome.Nothing(
                    "No connector is running; the next client session starts the current one.");

            case ActiveConnectorState.Current:
                return ConnectorReloadOutcome.Nothing(
                    "Every running connector already publishes the current tools.");

            case ActiveConnectorState.Unknown:
                return new ConnectorReloadOutcome(
                    Success: false, Ended: 0, Failed: 0,
                    Messages: Array.Empty<string>(),
                    Error: "The running connectors could not be inspected.");
        }

        var messages = new List<string>();
        var ended = 0;
        var failed = 0;

        foreach (var record in before.Outdated)
        {
            if (!IsOurs(record, out var reason))
            {
                messages.Add($"pid {record.ProcessId} was left alone: {reason}");
                failed++;
                continue;
            }

            if (AskToStop(record.ProcessId) && WaitForExit(record.ProcessId, GracefulTimeout))
            {
                messages.Add($"pid {record.ProcessId} stopped after being asked.");
                ended++;
                continue;
            }

            _log?.Invoke("ConnectorReloadForced", $"pid {record.ProcessId} did not stop when asked");

            if (KillVerified(record.ProcessId) && WaitForExit(record.ProcessId, ForcedTimeout))
            {
                messages.Add($"pid {record.ProcessId} had to be ended directly.");
                ended++;
            }
            else
            {
                messages.Add(
                    $"pid {record.ProcessId} could not be stopped; a new client session may still use the old tools.");
                failed++;
            }
        }

        // Judge the records as they are now, not as they were.
        var after = Inspect();
        var settled = after.State is ActiveConnectorState.None or ActiveConnectorState.Current;

        messages.Add(after.State switch
        {
            ActiveConnectorState.None => "No connector is running now; the next client session starts the current one.",
            ActiveConnectorState.Current => "Every running connector now publishes the current tools.",
            _ => "Some connectors are still out of date; a new client session may still see the old tools.",
        });

        return new ConnectorReloadOutcome(
            Success: failed == 0 && settled,
            Ended: ended,
            Failed: failed,
            Messages: messages);
    }

    /// <summary>Proves a record names a connector of ours that is still running.</summary>
    private static bool IsOurs(ConnectorRuntimeRecord record, out string reason)
    {
        reason = string.Empty;

        if (record.ProcessId <= 0 || record.ProcessId == Environment.ProcessId)
        {
            reason = "the record does not name another process";
            return false;
        }

        if (!string.Equals(Path.GetFileName(record.ExecutablePath), ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            reason = "the recorded executable is not a DrareTor connector";
            return false;
        }

        if (!record.MatchesLiveProcess())
        {
            reason = "the process wearing this pid is not the executable the record names";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drops the shutdown request for the connector of that process. Returns whether the
    /// request was delivered.
    /// </summary>
    public bool AskToStop(int processId)
    {
        try
        {
            ConnectorControl.RequestShutdown(_agentRoot(), processId);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log?.Invoke("ConnectorReloadRequestFailed", $"pid {processId}: {ex.Message}");
            return false;
        }
    }

    private static bool KillVerified(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill(entireProcessTree: false);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or Win32Exception)
        {
            // The process is already gone, or the system refused: either way the kill could
            // not be confirmed.
            return false;
        }
    }

    /// <summary>Returns true once the process is gone, or false if the timeout passes first.</summary>
    private static bool WaitForExit(int processId, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                if (process.HasExited)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // GetProcessById throws once the pid no longer names a live process.
                return true;
            }

            Thread.Sleep(100);
        }

        return false;
    }
}
