namespace DrareTor.Studio.ViewModels;

/// <summary>Asks the shell to open the runtime's HMI at <see cref="Url"/>.</summary>
public sealed class RuntimeBrowserRequestedEventArgs(string url) : EventArgs
{
    public string Url { get; } = url;
}
