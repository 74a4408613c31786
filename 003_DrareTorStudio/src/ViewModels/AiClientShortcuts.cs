namespace DrareTor.Studio.ViewModels;

/// <summary>
/// The launcher shortcuts: the discovered clients Studio can hand the project to.
/// </summary>
public static class AiClientShortcuts
{
    public static IReadOnlyList<ExternalAiClientViewModel> Launchable(
        IEnumerable<ExternalAiClientViewModel>? clients) =>
        clients?.Where(client => client.Found && client.CanOpenProject).ToArray()
        ?? Array.Empty<ExternalAiClientViewModel>();
}
