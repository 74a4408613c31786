using System;
using System.Text.Json;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// One tool the running engine can execute, in the shape the discovery virtual
/// service carries per tool.
/// </summary>
public sealed record ProjectAgentTool(
    string Name,
    string Description,
    JsonElement InputSchema)
{
    /// <summary>One of <see cref="ProjectAgentToolCategories"/>.</summary>
    public required string Category { get; init; }

    /// <summary>True for a mutation that must go through <see cref="ProjectAgentToolNames.Propose"/>.</summary>
    public bool RequiresChangeSet { get; init; }

    /// <summary>True for a tool that changes project state;
    /// <see cref="Category"/> is the single definition of what counts as a mutation.</summary>
    public bool IsMutation => !string.Equals(Category, "read", StringComparison.Ordinal);
}
