using DrareTor.Studio.Controls;

namespace DrareTor.Studio.ViewModels;

/// <summary>Projecao de uma etapa do fluxo do no para a faixa de percurso — rotulo, estado e a cor do
/// marcador derivada do estado.</summary>
public sealed record NodeStageItem(string Label, bool IsCurrent, bool IsDone)
{
    public StatusKind Kind => IsCurrent ? StatusKind.Busy : IsDone ? StatusKind.Ok : StatusKind.Idle;
}
