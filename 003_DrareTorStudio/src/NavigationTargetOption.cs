using DrareTor.ProjectModel;

namespace DrareTor.Studio;

/// <summary>
/// Lightweight record describing a navigation target option combining the screen
/// identifier with a human friendly name and the screen kind.
/// </summary>
/// <param name="Id">The logical identifier of the target screen.</param>
/// <param name="Name">The friendly display name of the screen.</param>
/// <param name="Kind">The kind of screen the target represents.</param>
public sealed record NavigationTargetOption(string Id, string Name, ScreenKind Kind);
