namespace DrareTor.Studio.ViewModels;

/// <summary>The ids of the project items one deletion removes, per kind: the selected items and what goes with them.</summary>
internal sealed class TreeDeletionTargets
{
    public HashSet<string> ScreenIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> NavigationMenuIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> TagIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ConnectionIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> DeviceIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> RuntimeTargetIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ComponentIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> FaceplateIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> AssetIds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> FolderIds { get; } = new(StringComparer.Ordinal);
}
