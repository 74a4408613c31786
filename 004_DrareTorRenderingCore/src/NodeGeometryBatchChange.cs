/*
 * Carries a read-only list of per-node geometry changes as one value.
 */
namespace DrareTor.Rendering.Core;

public sealed record NodeGeometryBatchChange(IReadOnlyList<NodeGeometryChange> Changes);
