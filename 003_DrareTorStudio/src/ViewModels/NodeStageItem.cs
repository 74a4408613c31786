using DrareTor.Studio.Controls;

namespace DrareTor.Studio.ViewModels;

/// <summary>One stage of the node's flow projected for the progress strip — label, state and the
/// marker colour derived from the state.</summary>
public sealed record NodeStageItem(string Label, bool IsCurrent, bool IsDone)
{
    /// <summary>
    /// IsCurrent wins: a stage both current and done shows Busy, not Ok.
    /// </summary>
    public StatusKind Kind => IsCurrent ? StatusKind.Busy : IsDone ? StatusKind.Ok : StatusKind.Idle;
}
