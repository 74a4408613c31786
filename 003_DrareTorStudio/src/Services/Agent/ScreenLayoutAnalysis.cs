/*
 * Immutable summary of one screen's layout check: design size, node counts by kind, issue counts
 * by severity, the issues themselves and per-node details.
 */
using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent
{
    public sealed record ScreenLayoutAnalysis(
        string ScreenId,
        string ScreenName,
        double DesignWidth,
        double DesignHeight,
        int NodeCount,
        int ControlCount,
        int TextCount,
        int GraphicCount,
        int ErrorCount,
        int WarningCount,
        int InfoCount,
        bool Truncated,
        IReadOnlyList<LayoutIssue> Issues,
        IReadOnlyList<LayoutNodeInfo> Nodes);
}
