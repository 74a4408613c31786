using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Filesystem rendezvous between Studio instances.
///
/// A bridging instance publishes a record with its endpoint, process id and
/// start time here. Another instance looks the record up and connects to it.
///
/// Discovery deliberately covers only Studios owned by the same Windows user
/// profile (<c>%LOCALAPPDATA%</c>).
/// </summary>
public static class AgentBridgeDiscovery
{
    /// <summary>Default per-user discovery root under <c>%LOCALAPPDATA%</c>.</summary>
    public static string Root { get; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "DrareTor",
        "agent");

    /// <summary>
    /// The discovery root in use: the override when set, otherwise the
    /// <c>DRARETOR_AGENT_DISCOVERY_DIR</c> environment variable when non-empty,
    /// otherwise <see cref="Root"/>.
    /// </summary>
    public static string EffectiveRoot
    {
        get
        {
            var configured = System.Environment.GetEnvironmentVariable("DRARETOR_AGENT_DISCOVERY_DIR");
            if (RootOverride is not null)
                return RootOverride;
            return string.IsNullOrEmpty(configured) ? Root : configured;
        }
    }

    /// <summary>Overrides the discovery root when set.</summary>
    internal static string? RootOverride { get; set; }

    /// <summary>
    /// Single-instance compatibility file name. Per-instance records are
    /// written beside it as <c>bridge.&lt;instanceId&gt;.json</c>.
    /// </summary>
    internal const string LegacyRecordFileName = "bridge.json";

    /// <summary>Back-compat alias: the legacy single-instance path.</summary>
    public static string RecordPath
        => Path.Combine(EffectiveRoot, LegacyRecordFileName);

    /// <summary>The per-instance record path for <paramref name="instanceId"/>.</summary>
    public static string RecordPathFor(string instanceId)
        => Path.Combine(EffectiveRoot, "bridge." + instanceId + ".json");

    /// <summary>
    /// How far a live PID's start time may deviate from the record before we
    /// call it a recycled PID. Clock read-back and record granularity make an
    /// exact comparison too strict; anything beyond this is a different process.
    /// </summary>
    private static readonly TimeSpan PidReuseSlack = TimeSpan.FromMinutes(1);

    /// <summary>
    /// True when the record still describes a process that is running.
    ///
    /// PIDs are recycled, so "a process with this PID exists" is not evidence
    /// that it is the process that published the record. We therefore also
    /// require the process's start time to be no later than the record's start
    /// time plus a small slack; a recycled PID belongs to a process that began
    /// later.
    /// </summary>
    public static bool IsInstanceAlive(AgentBridgeRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.ProcessId <= 0) return false;

        try
        {
            using var process = Process.GetProcessById(record.ProcessId);
            return process.StartTime.ToUniversalTime() <= record.StartedAtUtc.UtcDateTime + PidReuseSlack;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException
                                   or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Read every published record, the legacy <c>bridge.json</c> and all
    /// per-instance <c>bridge.*.json</c>, de-duplicated by InstanceId and
    /// ordered newest first. Records without an instance id or endpoint are
    /// skipped.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<AgentBridgeRecord> ReadAll()
    {
        var records = new System.Collections.Generic.List<AgentBridgeRecord>();

        try
        {
            if (!Directory.Exists(EffectiveRoot))
                return records;

            foreach (var file in Directory.GetFiles(EffectiveRoot, "bridge*.json"))
            {
                try
                {
                    var record = JsonSerializer.Deserialize<AgentBridgeRecord>(
                        File.ReadAllText(file),
                        AgentJson.Options);
                    if (record is null || string.IsNullOrWhiteSpace(record.InstanceId))
                        continue;
                    if (string.IsNullOrEmpty(record.Endpoint))
                        continue;
                    if (records.Any(existing => string.Equals(existing.InstanceId, record.InstanceId, StringComparison.Ordinal)))
                        continue;
                    records.Add(record);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // Skip malformed/locked records; do not fail discovery for all.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return records;
        }

        return records.OrderByDescending(record => record.StartedAtUtc).ToArray();
    }

    /// <summary>
    /// Back-compat: the newest published record (legacy file included), whether
    /// or not its process is alive. Prefer <see cref="ReadLive"/> for dialing.
    /// </summary>
    public static AgentBridgeRecord? Read()
        => ReadAll().FirstOrDefault();

    /// <summary>Records whose owning process is still running, newest first.</summary>
    public static System.Collections.Generic.IReadOnlyList<AgentBridgeRecord> ReadLive()
        => ReadAll().Where(IsInstanceAlive).ToArray();

    /// <summary>
    /// Remove the record if — and only if — it belongs to <paramref name="instanceId"/>.
    ///
    /// The per-instance record is deleted; the legacy <c>bridge.json</c> is
    /// deleted only when it names the same instance, so another instance's
    /// discovery record is left alone.
    /// </summary>
    public static bool RemoveIfOwned(string? instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return false;

        bool removed = false;
        try
        {
            var perInstance = RecordPathFor(instanceId);
            if (File.Exists(perInstance))
            {
                File.Delete(perInstance);
                removed = true;
            }

            // A launcher may have written the legacy bridge.json; remove it
            // only when it names this instance.
            if (File.Exists(RecordPath))
            {
                try
                {
                    var json = File.ReadAllText(RecordPath);
                    var record = JsonSerializer.Deserialize<AgentBridgeRecord>(json, AgentJson.Options);
                    if (record is not null && string.Equals(record.InstanceId, instanceId, StringComparison.Ordinal))
                    {
                        File.Delete(RecordPath);
                        removed = true;
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // Leave a record we cannot read.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return removed;
        }

        return removed;
    }

    /// <summary>
    /// Atomically (re)write this instance's discovery record on its own path
    /// <c>bridge.&lt;instanceId&gt;.json</c>. Multiple agents coexist because each
    /// instance owns a disjoint file. A failure to publish is non-fatal and is
    /// reported through <paramref name="error"/>.
    /// </summary>
    public static bool TryPublish(AgentBridgeRecord record, out string error)
    {
        ArgumentNullException.ThrowIfNull(record);

        if (string.IsNullOrWhiteSpace(record.InstanceId))
        {
            error = "A discovery record needs an instance id.";
            return false;
        }

        try
        {
            Directory.CreateDirectory(EffectiveRoot);

            var path = RecordPathFor(record.InstanceId);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(record, AgentJson.Options));
            File.Move(temp, path, overwrite: true);

            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
