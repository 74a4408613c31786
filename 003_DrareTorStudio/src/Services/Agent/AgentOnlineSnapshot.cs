/*
 * Answers agent requests for live tag values by reading the Studio view model's online tag states.
 * ReadAsync filters the requested ids and returns a NotRunning snapshot when there is no Studio,
 * no running runtime or no online connection. Otherwise it joins each runtime state with the
 * project's tag definition and splits the ids into found values and missing ids. The work runs
 * synchronously, and results are wrapped in completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// One tag's reading: name, type, protocol and address come from the project definition, while
/// value, quality, timestamp, force flag and diagnostic come from the runtime state.
/// </summary>
public sealed record AgentOnlineValue(
    string TagId,
    string Name,
    string DataType,
    string Protocol,
    string Address,
    object? Value,
    string DisplayValue,
    string Quality,
    DateTimeOffset? TimestampUtc,
    bool IsForced,
    string? Diagnostic);

public sealed record AgentOnlineSnapshot(
    string RuntimeState,
    string? RuntimeUrl,
    IReadOnlyList<AgentOnlineValue> Values,
    IReadOnlyList<string> MissingTagIds,
    string? Diagnostic)
{
    /// <summary>
    /// Every given id is reported as missing and no values are returned. ReadAsync adds RuntimeUrl
    /// afterwards with a with-expression.
    /// </summary>
    public static AgentOnlineSnapshot NotRunning(IReadOnlyList<string> tagIds) => new(
        "NotRunning",
        null,
        Array.Empty<AgentOnlineValue>(),
        tagIds.ToArray(),
        "The Runtime is not running in Studio, so no online value exists for these tags. Start the Runtime (or apply the configuration to the local Runtime) and read again.");
}

public sealed class StudioAgentOnlineReader : IAgentOnlineReader
{
    /// <summary>
    /// Evaluated on every read, so the reader sees the current Studio view model, which may be
    /// null.
    /// </summary>
    private readonly Func<StudioViewModel?> _studio;

    public StudioAgentOnlineReader(Func<StudioViewModel?> studio)
    {
        _studio = studio ?? throw new ArgumentNullException(nameof(studio));
    }

    public Task<AgentOnlineSnapshot> ReadAsync(
        IReadOnlyList<string> tagIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tagIds);

        // Blank ids are dropped and duplicates are removed by exact, case-sensitive comparison, so
        // ["a", "A", "a", " "] becomes ["a", "A"].
        var distinctIds = tagIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var studio = _studio();
        if (studio is null || !studio.IsRuntimeRunning || !studio.IsOnlineConnected)
        {
            // RuntimeUrl is still reported when a Studio exists but is not running or not
            // connected.
            return Task.FromResult(
                AgentOnlineSnapshot.NotRunning(distinctIds) with { RuntimeUrl = studio?.RuntimeUrl });
        }

        var states = studio.OnlineTagStates;
        // An empty state map means no states have arrived yet, so all ids are returned as missing
        // with their own diagnostic.
        if (states.Count == 0)
        {
            return Task.FromResult(new AgentOnlineSnapshot(
                "Connected",
                studio.RuntimeUrl,
                Array.Empty<AgentOnlineValue>(),
                distinctIds,
                "The Runtime is connected but reports no tag states yet."));
        }

        // The runtime's tag state carries the value, quality and force; the tag's name, type, protocol and address are
        // the project's tag definition (the runtime's descriptors are compiled from it).
        var definitions = studio.ProjectTags
            .GroupBy(tag => tag.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var values = new List<AgentOnlineValue>();
        var missing = new List<string>();

        foreach (var id in distinctIds)
        {
            // Ids without a runtime state go to the missing list and produce no value.
            if (!states.TryGetValue(id, out var state))
            {
                missing.Add(id);
                continue;
            }

            // A state without a matching definition still yields a value: the name falls back to
            // the tag id, and type, protocol and address become empty. When ProjectTags holds
            // several tags with one id, the first one is used.
            definitions.TryGetValue(id, out var definition);
            // The diagnostic prefers the state's own error over its source error.
            values.Add(new AgentOnlineValue(
                state.TagId,
                definition is null || string.IsNullOrWhiteSpace(definition.Name) ? state.TagId : definition.Name,
                definition?.DataType.ToString() ?? string.Empty,
                definition?.Protocol.ToString() ?? string.Empty,
                definition?.Address ?? string.Empty,
                state.Value,
                state.DisplayValue,
                state.Quality.ToString(),
                state.TimestampUtc,
                state.IsForced,
                state.Error ?? state.SourceError));
        }

        // The diagnostic is null only when every requested id was found. For example, three ids
        // with one absent gives "1 tag(s) are not present...".
        return Task.FromResult(new AgentOnlineSnapshot(
            "Connected",
            studio.RuntimeUrl,
            values,
            missing,
            missing.Count == 0
                ? null
                : $"{missing.Count} tag(s) are not present in the running Runtime. This usually means the project " +
                  "changed after the Runtime was started: apply the configuration to the local Runtime and read again."));
    }
}
