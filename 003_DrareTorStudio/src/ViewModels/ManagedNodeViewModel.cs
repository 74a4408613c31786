/*
 * Presents one managed node's snapshot to the Control Room as display text, health status and
 * command availability. Every text property is computed from the snapshot when read, with
 * fallbacks such as "not reported", "unknown" or a dash wherever a field is missing or empty. The
 * snapshot is assigned only in the constructor here. Most command flags combine the node's
 * capabilities with the owner's idle state, so the owner has to call RaiseAvailability whenever
 * that state changes, because those flags raise no change notification of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareTor.Studio.Controls;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>One managed computer, shown by the Control Room (product language).</summary>
public sealed class ManagedNodeViewModel : ObservableObject
{
    /// <summary>
    /// Read only for IsIdle, which gates the command flags.
    /// </summary>
    private readonly ControlCenterViewModel owner;

    public ManagedNodeViewModel(ManagedNodeSnapshot snapshot, ControlCenterViewModel owner)
    {
        this.owner = owner;
        Snapshot = snapshot;
    }

    public ManagedNodeSnapshot Snapshot { get; private set; }

    public string NodeId => Snapshot.NodeId;
    public string DisplayName => Snapshot.DisplayName;
    public string Address => Snapshot.Address;
    public ManagedNodeHealth Health => Snapshot.Health;
    public ManagedNodeCapabilities Capabilities => Snapshot.Capabilities;
    public string AgentState => Snapshot.AgentState;
    public string RuntimeState => Snapshot.RuntimeState;
    public string PlatformText => Snapshot.PlatformText;
    /// <summary>
    /// A null value and an empty string both show "not reported".
    /// </summary>
    public string AgentVersionText => Snapshot.AgentVersion is { Length: > 0 } ? Snapshot.AgentVersion : "not reported";

    public string EngineReleaseText =>
        Snapshot.EngineReleaseId is { Length: > 0 } ? Snapshot.EngineReleaseId : "not reported";

    public NodeSyncState SyncState => Snapshot.SyncState;
    public string SyncText => Snapshot.SyncText;

    /// <summary>
    /// Any health other than Healthy or Degraded falls into the default branch and shows "Offline".
    /// </summary>
    public string HealthText => Health switch
    {
        ManagedNodeHealth.Healthy => "Healthy",
        ManagedNodeHealth.Degraded => "Needs attention",
        _ => "Offline",
    };

    /// <summary>
    /// A healthy node reads as ready when no Runtime diagnostics were reported, and as online once
    /// they were.
    /// </summary>
    public string StatusText => Health switch
    {
        ManagedNodeHealth.Healthy => Snapshot.Runtime is null
            ? LocalizationService.Get("ControlCenterNodeReady")
            : LocalizationService.Get("ControlCenterNodeOnline"),
        ManagedNodeHealth.Degraded => LocalizationService.Get("ControlCenterNodeDegraded"),
        _ => LocalizationService.Get("ControlCenterNodeOffline"),
    };

    public StatusKind StatusKind => Health switch
    {
        ManagedNodeHealth.Healthy => StatusKind.Ok,
        ManagedNodeHealth.Degraded => StatusKind.Warning,
        _ => StatusKind.Error,
    };

    public string PlatformShort => PlatformText is { Length: > 0 } ? PlatformText : Snapshot.Address;
    /// <summary>
    /// Tries the Runtime's version first, then the engine release id, then "unknown"; an empty
    /// string at either step also moves on to the next.
    /// </summary>
    public string VersionText => Snapshot.Runtime?.RuntimeVersion is { Length: > 0 } runtimeVersion
        ? runtimeVersion
        : (Snapshot.Status?.Engine.ReleaseId is { Length: > 0 } releaseId ? releaseId : "unknown");
    /// <summary>
    /// Unlike VersionText, this uses ??, so an empty but non-null ProjectId is shown as it is.
    /// </summary>
    public string ProjectText => Snapshot.Runtime?.ProjectId ?? Snapshot.Status?.Engine.ProjectId ?? "unknown";

    /// <summary>
    /// Formatted as days.hours:minutes:seconds, so 90061 seconds gives "1.01:01:01"; zero uptime or
    /// no Runtime shows a dash.
    /// </summary>
    public string UptimeText => Snapshot.Runtime is { UptimeSeconds: > 0 } diagnostics
        ? TimeSpan.FromSeconds(diagnostics.UptimeSeconds).ToString(@"d\.hh\:mm\:ss")
        : "—";

    public string StorageText => Snapshot.StorageLevel ?? "not reported";

    public IReadOnlyList<string> Warnings => Snapshot.Warnings;

    public string WarningsText => Warnings.Count == 0 ? "Nothing needs attention." : string.Join("  •  ", Warnings);

    public bool HasWarnings => Warnings.Count > 0;

    public string StorageSummary
    {
        get
        {
            // Builds the summary from independent parts, each with its own fallback, so a partial
            // report still yields a full sentence.
            RuntimeStorageDiagnostics? storage = Snapshot.Runtime?.Storage;
            if (storage is null)
            {
                return "The Runtime did not report storage.";
            }

            string volume = storage.Volume is { } disk
                ? (disk.Measured ? $"{Gigabytes(disk.FreeBytes)} free of {Gigabytes(disk.TotalBytes)}" : "the volume could not be measured")
                : "volume unknown";
            string files = storage.Files is { } parts
                ? $"database {Gigabytes(parts.DatabaseBytes)}, WAL {Megabytes(parts.WalBytes)}, logs {Megabytes(parts.LogBytes)}, " +
                  $"audit fallback {Megabytes(parts.FallbackAuditBytes)}"
                : "file sizes unknown";
            // Without a tag_history table the whole part reads "no history yet"; otherwise a
            // missing command_audit table counts as 0 rows.
            string history = storage.Table("tag_history") is { } hot
                ? $"history {hot.Rows} row(s), oldest {hot.OldestUtc?.ToString("u") ?? "—"}; " +
                  $"control audit {storage.Table("command_audit")?.Rows ?? 0} row(s)"
                : "no history yet";
            string maintenance = storage.LastMaintenanceUtc is { } last
                ? $"last maintenance {last:u}, {storage.DeletedRows} row(s) deleted"
                : "maintenance has not run yet";
            string error = storage.LastMaintenanceError is { Length: > 0 } ? " Last error: " + storage.LastMaintenanceError : string.Empty;
            // The snapshot's storage level wins over the level inside the Runtime report. The
            // error part goes after the final period and carries its own leading space.
            return $"{Snapshot.StorageLevel ?? storage.Level} — {storage.Reason ?? "no reason reported"}. {volume}. {files}. {history}. {maintenance}.{error}";
        }
    }

    public string RetentionSummary
    {
        get
        {
            RuntimeStoragePolicy? retention = Snapshot.Policy;
            if (retention is null)
            {
                return "Retention is configured on the node and was not reported.";
            }

            // Keep-forever returns early, so the day counts and the database limit are not shown.
            if (retention.KeepForever)
            {
                return "History: kept without limit (explicitly configured).";
            }

            string text = $"History: up to {retention.HistorianDays} day(s); alarms {retention.AlarmEventDays} day(s); " +
                          $"control audit {retention.CommandAuditDays} day(s). " +
                          $"Database limit: {Gigabytes(retention.MaxDatabaseBytes)}.";
            // The note is added only for the exact strings "Warning" and "Critical".
            if (Snapshot.StorageLevel is "Warning" or "Critical")
            {
                text += " The current level says the limit may end the window earlier than that.";
            }

            return text;
        }
    }

    public string ProcessSummary
    {
        get
        {
            RuntimeProcessDiagnostics? runtime = Snapshot.Runtime;
            if (runtime is null)
            {
                // When the Runtime sent no report, its recorded error is shown in place of the
                // default sentence.
                return Snapshot.RuntimeError ?? "The Runtime did not report its process.";
            }

            // A process id of zero or less is left out.
            string pid = runtime.ProcessId > 0 ? $"process id {runtime.ProcessId}, " : string.Empty;
            // Blank values are dropped, so with neither value present the text begins directly
            // with " — ".
            string platform = string.Join(", ", new[] { runtime.OperatingSystem, runtime.Architecture }
                .Where(static value => !string.IsNullOrWhiteSpace(value)));
            string text = $"{pid}{platform} — {runtime.ProcessorCount} processor(s), {runtime.ThreadCount} thread(s); " +
                          $"working set {Megabytes(runtime.WorkingSetBytes)}, private {Megabytes(runtime.PrivateMemoryBytes)}, " +
                          $"managed heap {Megabytes(runtime.ManagedHeapBytes)}; up {UptimeText}";
            string? release = Snapshot.Status?.CurrentReleaseId;
            return text + (release is { Length: > 0 } ? "; release " + release + "." : ".");
        }
    }

    /// <summary>
    /// Only AgentOnline and the target's UseTls setting vary this text; the rest of the sentence is
    /// fixed.
    /// </summary>
    public string SecuritySummary => Snapshot.AgentOnline
        ? "Runtime security is enabled (every API call requires an authenticated session); the Agent management API is reachable with " +
          "the credential saved for this target." + (Snapshot.Target.UseTls ? " Transport: TLS." : " Transport: cleartext (target not configured for TLS).")
        : "Unknown: the Agent did not answer.";

    public string DiagnosticsSummary
    {
        get
        {
            RuntimeProcessDiagnostics? runtime = Snapshot.Runtime;
            if (runtime is null)
            {
                return Snapshot.RuntimeError ?? "The Runtime did not report diagnostics.";
            }

            int protocols = runtime.Protocols.Count;
            // A protocol counts as failing only when its LastError is non-empty.
            int failing = runtime.Protocols.Count(static item => item.LastError is { Length: > 0 });
            return $"{runtime.Status} — {protocols} protocol(s), {failing} with a last error; {runtime.DeviceTagCount} device tag(s), " +
                   $"{runtime.CommandQueueDepth} command(s) queued, {runtime.ValueSubscribers ?? 0} live-value subscriber(s).";
        }
    }

    public IReadOnlyList<string> WarningLines
    {
        get
        {
            List<string> lines = [];
            // A missing Runtime yields no protocol lines, though an exit line can still be added
            // below.
            foreach (RuntimeProtocolDiagnostics item in Snapshot.Runtime?.Protocols ?? [])
            {
                if (item.LastError is { Length: > 0 })
                {
                    lines.Add(item.Protocol + ": " + item.LastError);
                }
            }

            RuntimeManagementChildExit? exit = Snapshot.Status?.Engine.LastExit;
            if (exit is not null)
            {
                // Standard error is appended only when it has non-whitespace content.
                lines.Add($"Last Runtime exit: code {exit.ExitCode} at {exit.ExitedAtUtc:u}" +
                          (string.IsNullOrWhiteSpace(exit.LastStandardError) ? string.Empty : " — " + exit.LastStandardError));
            }

            return lines;
        }
    }

    /// <summary>
    /// Uses binary units with up to two decimals, so 1610612736 bytes gives "1.5 GB" and 5368709120
    /// gives "5 GB".
    /// </summary>
    private static string Gigabytes(long bytes) => $"{bytes / 1024d / 1024d / 1024d:0.##} GB";
    /// <summary>
    /// A null size shows a dash rather than 0 MB.
    /// </summary>
    private static string Megabytes(long? bytes) => bytes is { } value ? $"{value / 1024d / 1024d:0.##} MB" : "—";

    /// <summary>
    /// Each of these flags needs the node's capability and an idle console.
    /// </summary>
    public bool CanDeploy => Capabilities.CanDeploy && owner.IsIdle;
    public bool CanStart => Capabilities.CanStart && owner.IsIdle;
    public bool CanStop => Capabilities.CanStop && owner.IsIdle;
    public bool CanRestart => Capabilities.CanRestart && owner.IsIdle;
    public bool CanRollback => Capabilities.CanRollback && owner.IsIdle;
    public bool CanOpenHmi => Capabilities.CanOpenHmi && owner.IsIdle;
    /// <summary>
    /// Not gated by IsIdle, which is why it is left out of RaiseAvailability.
    /// </summary>
    public bool CanOpenDiagnostics => Capabilities.CanOpenDiagnostics;
    /// <summary>
    /// Offered only while the Agent is offline, whatever the capabilities say.
    /// </summary>
    public bool CanPrepare => !Snapshot.AgentOnline && owner.IsIdle;

    /// <summary>The commands depend on the console being idle: re-read them when it starts or ends work.</summary>
    internal void RaiseAvailability()
    {
        // This list must name every flag that reads owner.IsIdle; a flag left out would keep
        // showing a stale value in the view.
        foreach (var name in new[] { nameof(CanDeploy), nameof(CanStart), nameof(CanStop), nameof(CanRestart), nameof(CanRollback), nameof(CanOpenHmi), nameof(CanPrepare) })
            OnPropertyChanged(name);
    }
}
