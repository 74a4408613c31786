using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Canonical entity-type identifiers carried on every Explorer action envelope, in
/// <see cref="ExplorerEntityIdentity.Type"/> and <see cref="ExplorerEntityIdentity.KnownTypes"/>.
/// </summary>
public static class AgentEntityTypes
{
    public const string ProcessConnection = "processConnection";
    public const string ComponentNode = "componentNode";
    public const string FaceplateNode = "faceplateNode";

    /// <summary>
    /// Returns the supported spelling that matches <paramref name="type"/> ignoring case,
    /// or the trimmed input when none matches. The historical "connection" and "node"
    /// spellings are supported as they are and never rewritten.
    /// </summary>
    public static string Canonical(string type)
    {
        var trimmed = (type ?? string.Empty).Trim();
        return Supported.FirstOrDefault(item => string.Equals(item, trimmed, StringComparison.OrdinalIgnoreCase))
               ?? trimmed;
    }

    public static IReadOnlyList<string> Supported { get; } =
    [
        "tag", "screen", "node", "device", "connection",
        ProcessConnection, "component", "faceplate", ComponentNode, FaceplateNode
    ];
}
