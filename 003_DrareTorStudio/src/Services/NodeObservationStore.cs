/*
 * Keeps an in-memory map from node id to the latest NodeObservation, loaded from a JSON file at
 * construction and rewritten in full after every change. RecordPreparation and RecordAgent build
 * observations from prepare results or agent reports, and both pass through Observe, which
 * replaces any earlier entry for the same id and saves. Load and save failures from I/O,
 * permissions or bad JSON are swallowed, so the store falls back to an empty map or keeps only its
 * in-memory state.
 */
using System.Text.Json;

namespace DrareTor.Studio.Services;

/// <summary>
/// What was last observed about one node over SSH.
/// </summary>
public sealed record NodeObservation(
    string NodeId,
    bool AgentInstalled,
    string? DetectedRuntimeIdentifier,
    string? EngineReleaseId,
    string? AgentVersion,
    DateTimeOffset ObservedAtUtc,
    string? LastError);

/// <summary>
/// Local, per-machine record of nodes that were seen over SSH.
/// </summary>
public sealed class NodeObservationStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;
    /// <summary>
    /// Ordinal keys make ids that differ only in case separate entries.
    /// </summary>
    private readonly Dictionary<string, NodeObservation> _observations = new(StringComparer.Ordinal);

    public NodeObservationStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        _path = path;
        _observations = Load(path);
    }

    /// <summary>
    /// The file sits in a folder under the user's local application data, so each user and machine
    /// has its own record.
    /// </summary>
    public static NodeObservationStore Default()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrareTor");
        return new NodeObservationStore(Path.Combine(folder, "node-observations.json"));
    }

    public NodeObservation? Find(string nodeId)
    {
        return _observations.TryGetValue(nodeId, out var observation) ? observation : null;
    }

    public void RecordPreparation(
        string nodeId,
        RemoteNodeProbe probe,
        string? engineReleaseId,
        string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        // AgentInstalled is true only for a non-empty release id. When the id is null,
        // EngineReleaseId falls back to the probe's installed release, so a null id with a probe
        // reporting "r1" stores AgentInstalled false and EngineReleaseId "r1". An empty id is kept
        // as "", because ?? replaces only null. AgentVersion is always cleared here.
        Observe(new NodeObservation(
            nodeId,
            AgentInstalled: engineReleaseId is not null && engineReleaseId.Length > 0,
            DetectedRuntimeIdentifier: probe.Platform.RuntimeIdentifier,
            EngineReleaseId: engineReleaseId ?? probe.InstalledEngineReleaseId,
            AgentVersion: null,
            ObservedAtUtc: DateTimeOffset.UtcNow,
            LastError: error));
    }

    public void RecordAgent(
        string nodeId,
        string runtimeIdentifier,
        string engineReleaseId,
        string agentVersion,
        string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);

        // If an installed entry already matches every field except the timestamp, nothing is
        // written, so ObservedAtUtc keeps the earlier time.
        if (_observations.TryGetValue(nodeId, out var current)
            && current.AgentInstalled
            && string.Equals(current.DetectedRuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal)
            && string.Equals(current.EngineReleaseId, engineReleaseId, StringComparison.Ordinal)
            && string.Equals(current.AgentVersion, agentVersion, StringComparison.Ordinal)
            && string.Equals(current.LastError, error, StringComparison.Ordinal))
        {
            return;
        }

        Observe(new NodeObservation(
            nodeId,
            AgentInstalled: true,
            DetectedRuntimeIdentifier: runtimeIdentifier,
            EngineReleaseId: engineReleaseId,
            AgentVersion: agentVersion,
            ObservedAtUtc: DateTimeOffset.UtcNow,
            LastError: error));
    }

    public void Observe(NodeObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // The indexer replaces any entry with the same id, so only the latest observation per node
        // survives.
        _observations[observation.NodeId] = observation;
        Save();
    }

    private void Save()
    {
        try
        {
            // Creates the parent folder first, since WriteAllText fails when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_observations, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An observation record is not worth stopping a prepare step.
        }
    }

    private static Dictionary<string, NodeObservation> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, NodeObservation>(StringComparer.Ordinal);
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, NodeObservation>>(
                File.ReadAllText(path),
                JsonOptions);
            // A JSON literal null deserializes to null; otherwise entries are copied into a map
            // with the explicit ordinal comparer.
            return loaded is null
                ? new Dictionary<string, NodeObservation>(StringComparer.Ordinal)
                : new Dictionary<string, NodeObservation>(loaded, StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file yields an empty map, and the next Save overwrites
            // that file.
            return new Dictionary<string, NodeObservation>(StringComparer.Ordinal);
        }
    }
}
