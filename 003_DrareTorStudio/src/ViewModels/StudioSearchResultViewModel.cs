namespace DrareTor.Studio.ViewModels;

/// <summary>A hit of the global search: a screen, an object on a screen, a tag or a component.</summary>
public sealed record StudioSearchResultViewModel(StudioSearchResultKind Kind, string Title, string Detail, string ReferenceId, string? ScreenId = null)
{
    public override string ToString() => Title;
}
