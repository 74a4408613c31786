/*
 * Maps AgentCapability flags to and from their "Agent."-prefixed names. Parsing accepts names
 * separated by commas or semicolons, ignores case and the prefix, and ORs the matches into one
 * flag value. Formatting lists each set flag in ordinal name order. Every table is derived from
 * CanonicalNames, and static initialisers run in declaration order, so CanonicalNames must stay
 * first.
 */
using System.Collections.Frozen;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// The canonical names for the agent's operations.
/// </summary>
public static class AgentCapabilityNames
{
    private static readonly FrozenDictionary<AgentCapability, string> CanonicalNames =
        new Dictionary<AgentCapability, string>
        {
            [AgentCapability.Status] = "Agent.Status",
            [AgentCapability.Deploy] = "Agent.Deploy",
            [AgentCapability.UpdateRuntime] = "Agent.UpdateRuntime",
            [AgentCapability.ControlRuntime] = "Agent.ControlRuntime",
            [AgentCapability.Rollback] = "Agent.Rollback",
            [AgentCapability.Diagnostics] = "Agent.Diagnostics",
            [AgentCapability.IssueConsoleLink] = "Agent.IssueConsoleLink",
            [AgentCapability.Administer] = "Agent.Administer",
        }.ToFrozenDictionary();

    /// <summary>
    /// Must stay below CanonicalNames, since BuildLookup reads that field while static initialisers
    /// run.
    /// </summary>
    private static readonly FrozenDictionary<string, AgentCapability> ByName = BuildLookup();

    /// <summary>
    /// Every grantable capability, in canonical-name order. `AgentCapability.None`
    /// does not appear: it grants nothing and is not something an operator asks for.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        CanonicalNames.Values.Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Comma-joined canonical names — for help text and diagnostics.
    /// </summary>
    public static string Format(AgentCapability capabilities) =>
        string.Join(", ", ToNames(capabilities));

    /// <summary>
    /// Only the named flags are tested, so bits outside the table are dropped; Status|Deploy yields
    /// ["Agent.Deploy", "Agent.Status"].
    /// </summary>
    public static IReadOnlyList<string> ToNames(AgentCapability capabilities) =>
        All.Where(name => capabilities.HasFlag(ByName[name])).ToArray();

    public static bool TryParse(
        string? text,
        out AgentCapability capabilities,
        out string? error)
    {
        capabilities = AgentCapability.None;
        error = null;
        // Null, empty or whitespace text succeeds with None, granting nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // "status; agent.deploy, ,Rollback" yields Status|Deploy|Rollback, because empty tokens
        // are dropped.
        foreach (var token in text.Split(
                     [',', ';'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!ByName.TryGetValue(token, out var capability))
            {
                error = $"Unknown capability '{token}'. Supported capabilities: {string.Join(", ", All)}.";
                // Reset so that a failed parse never hands back the flags gathered before the bad
                // token.
                capabilities = AgentCapability.None;
                return false;
            }

            capabilities |= capability;
        }

        return true;
    }

    // Every canonical name, plus the same name without its "Agent." prefix.
    private static FrozenDictionary<string, AgentCapability> BuildLookup()
    {
        var lookup = new Dictionary<string, AgentCapability>(StringComparer.OrdinalIgnoreCase);
        foreach (var (capability, name) in CanonicalNames)
        {
            lookup[name] = capability;
            // "Agent.Deploy" becomes "Deploy"; the indexer overwrites rather than throws if two
            // entries collide.
            lookup[name["Agent.".Length..]] = capability;
        }

        return lookup.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
}
