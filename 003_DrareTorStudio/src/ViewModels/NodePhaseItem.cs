using DrareTor.Studio.Controls;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// One step of the node's deployment protocol, ready to present: label/state/detail
/// kept apart from the formatting. The short marker (✓ ✕ ◌ ○) and the state kind are derived from the state.
/// </summary>
public sealed record NodePhaseItem(string Label, NodePhaseState State, string? Detail = null)
{
    /// <summary>
    /// Any state other than Done, Failed or Current falls to the hollow marker, and to Idle below.
    /// </summary>
    public string Marker => State switch
    {
        NodePhaseState.Done => "✓",
        NodePhaseState.Failed => "✕",
        NodePhaseState.Current => "◌",
        _ => "○",
    };

    public StatusKind Kind => State switch
    {
        NodePhaseState.Done => StatusKind.Ok,
        NodePhaseState.Failed => StatusKind.Error,
        NodePhaseState.Current => StatusKind.Busy,
        _ => StatusKind.Idle,
    };

    /// <summary>
    /// An empty Detail counts as absent, same as null.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}
