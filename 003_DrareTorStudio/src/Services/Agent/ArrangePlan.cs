namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// What <see cref="ScreenLayoutArranger"/> worked out for one ArrangeNodes call: each operation,
/// each touched node's geometry before and after, the nodes that changed, the ones left alone
/// and why.
/// </summary>
public sealed record ArrangePlan(
    IReadOnlyList<ArrangedOperation> Operations,
    IReadOnlyList<ArrangedNode> Nodes,
    IReadOnlyList<SkippedNode> Skipped,
    IReadOnlyList<string> Notes)
{
    /// <summary>The nodes whose geometry the plan changes.</summary>
    public IReadOnlyList<ArrangedNode> Changed => Nodes.Where(node => node.Before != node.After).ToArray();
}

/// <summary>One operation of a plan: its name, the nodes it named and how many it changed.</summary>
public sealed record ArrangedOperation(string Op, IReadOnlyList<string> Nodes, int Changed);

/// <summary>One node's geometry before and after the plan.</summary>
public sealed record ArrangedNode(string NodeId, LayoutRect Before, LayoutRect After, bool Moved, bool Resized, bool Clamped);

/// <summary>A node an operation left alone, and why.</summary>
public sealed record SkippedNode(string NodeId, string Op, string Reason);
