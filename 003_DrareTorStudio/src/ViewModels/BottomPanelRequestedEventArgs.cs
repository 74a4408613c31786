namespace DrareTor.Studio.ViewModels;

/// <summary>Asks the shell to show a tab of the bottom panel.</summary>
public sealed class BottomPanelRequestedEventArgs(BottomPanelTarget target) : EventArgs
{
    public BottomPanelTarget Target { get; } = target;
}
