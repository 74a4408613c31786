/*
 * Immutable snapshot of one node's identity, bounds, stacking order and visibility.
 */
namespace DrareTor.Studio.Services.Agent
{
    public sealed record LayoutNodeInfo(
        string Id,
        string Kind,
        string Role,
        LayoutRect Bounds,
        int ZIndex,
        bool Visible);
}
