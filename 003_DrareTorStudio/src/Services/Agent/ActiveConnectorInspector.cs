using System.IO;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Whether the connectors a client launches still match the build that created them.
/// </summary>
/// <remarks>
/// <para>
/// The record names the executable by its file hash as well as its path, because an
/// executable replaced beneath a running connector still carries the old tools.
/// </para>
/// </remarks>
public enum ActiveConnectorState
{
    /// <summary>The state could not be read.</summary>
    Unknown,

    /// <summary>No connector has been launched recently.</summary>
    None,

    /// <summary>Every running connector was launched from the current build.</summary>
    Current,

    /// <summary>A running connector was launched from an older build.</summary>
    Outdated,

    /// <summary>Some running connectors are current and some are not.</summary>
    Mixed,
}

/// <summary>
/// One inspection of the connector records, kept whole so a caller shows one consistent set
/// of facts rather than reading them one at a time.
/// </summary>
public sealed record ActiveConnectorInspection(
    ActiveConnectorState State,
    IReadOnlyList<ConnectorRuntimeRecord> Connectors,
    IReadOnlyList<ConnectorRuntimeRecord> Outdated)
{
    public int CurrentCount => Connectors.Count - Outdated.Count;

    public bool HasOutdated => Outdated.Count > 0;
}

/// <summary>
/// Reports the outdated state of the connectors. Pure, no UI and no timers.
/// </summary>
public static class ActiveConnectorInspector
{
    /// <summary>
    /// Reads every connector record under <paramref name="agentRoot"/> and judges each one
    /// against the current executable hash.
    /// </summary>
    public static ActiveConnectorInspection Inspect(
        string agentRoot,
        string? expectedExecutableHash = null)
    {
        if (string.IsNullOrWhiteSpace(agentRoot))
        {
            return new ActiveConnectorInspection(
                ActiveConnectorState.Unknown,
                Array.Empty<ConnectorRuntimeRecord>(),
                Array.Empty<ConnectorRuntimeRecord>());
        }

        IReadOnlyList<ConnectorRuntimeRecord> records;
        try
        {
            records = ConnectorRuntimeRecord.ReadAll(agentRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ActiveConnectorInspection(
                ActiveConnectorState.Unknown,
                Array.Empty<ConnectorRuntimeRecord>(),
                Array.Empty<ConnectorRuntimeRecord>());
        }

        if (records.Count == 0)
        {
            return new ActiveConnectorInspection(
                ActiveConnectorState.None,
                Array.Empty<ConnectorRuntimeRecord>(),
                Array.Empty<ConnectorRuntimeRecord>());
        }

        var outdated = records.Where(record => !record.IsCurrentBuild(expectedExecutableHash)).ToArray();

        var state = outdated.Length switch
        {
            0 => ActiveConnectorState.Current,
            int count when count == records.Count => ActiveConnectorState.Outdated,
            _ => ActiveConnectorState.Mixed,
        };

        return new ActiveConnectorInspection(state, records, outdated);
    }
}
