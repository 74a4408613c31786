/*
 * Immutable record describing one layout problem, with optional affected nodes, rectangle, ratio
 * and connection.
 */
using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent
{
    public sealed record LayoutIssue(
        string Code,
        string Severity,
        string Message,
        IReadOnlyList<string>? NodeIds = null,
        LayoutRect? Rect = null,
        double? Ratio = null,
        string ConnectionId = null)
    {
        /// <summary>
        /// Redeclaring NodeIds swaps a null argument for an empty list, so readers never see null.
        /// </summary>
        public IReadOnlyList<string> NodeIds { get; init; } = NodeIds ?? [];
    }
}
