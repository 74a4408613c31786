using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent
{
    public sealed record LayoutIssue(
        string Code,
        string Severity,
        string Message,
        IReadOnlyList<string> NodeIds,
        LayoutRect? Rect,
        double? Ratio,
        string ConnectionId = null);
}
