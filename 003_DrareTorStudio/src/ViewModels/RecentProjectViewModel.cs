namespace DrareTor.Studio.ViewModels;

/// <summary>A project of the start page's recent list.</summary>
public sealed record RecentProjectViewModel(string Name, string Path, bool IsPinned, DateTimeOffset? OpenedAtUtc)
{
    public bool Exists => File.Exists(Path) || Directory.Exists(Path);
}
