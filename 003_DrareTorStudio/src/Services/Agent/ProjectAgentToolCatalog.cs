/*
 * Gives tool lists an exact, case-sensitive lookup of a tool by its name.
 */
using System.Collections.Generic;
using System.Linq;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

public static class ProjectAgentToolCatalog
{
    public static ProjectAgentTool? Find(this IReadOnlyList<ProjectAgentTool> tools, string name)
    {
        // Ordinal match, so "Read" misses "read"; the first duplicate wins and no match gives
        // null.
        return tools.FirstOrDefault(tool => string.Equals(tool.Name, name, System.StringComparison.Ordinal));
    }
}
