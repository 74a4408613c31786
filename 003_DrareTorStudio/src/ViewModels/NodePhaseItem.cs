using DrareTor.Studio.Controls;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Um passo do protocolo de implantação do nó, pronto para apresentar: rótulo/estado/detalhe
/// mantidos separados da formatação. O marcador curto (✓ ✕ ◌ ○) e o tipo de estado são derivados do estado.
/// </summary>
public sealed record NodePhaseItem(string Label, NodePhaseState State, string? Detail = null)
{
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

    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}
