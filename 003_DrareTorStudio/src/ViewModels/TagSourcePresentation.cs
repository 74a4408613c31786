/*
 * Builds display text for a tag binding's source by looking its id up in a tag list,
 * distinguishing no binding, a binding whose source is absent, and a resolved source whose name,
 * path and tooltip come from TagReferenceViewModel.
 */
using DrareTor.ProjectModel;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>
/// Presentation-only source facts for one immutable tag binding.
/// A missing source is preserved and reported; it is never represented as a valid runtime target.
/// </summary>
internal sealed record TagSourcePresentation(
    string Name,
    string Path,
    string State,
    string Details,
    string SourceId,
    bool Missing)
{
    internal static TagSourcePresentation Describe(
        string? sourceId,
        IReadOnlyList<TagDefinition> sources,
        StudioViewModel? studio = null)
    {
        var id = sourceId ?? "";
        // Null and empty ids both mean no binding and are not flagged as missing.
        if (id.Length == 0)
        {
            return new(LocalizationService.Get("EngineeringSourceNone"), "", "", "", "", false);
        }

        // Matching is by exact, case-sensitive id; with duplicate ids the first one wins.
        var source = sources.FirstOrDefault(item => item.Id == id);
        if (source is null)
        {
            return new(
                LocalizationService.Get("EngineeringSourceUnavailable"),
                "",
                LocalizationService.Get(id.StartsWith('@') ? "EngineeringSourcePreserved" : "EngineeringSourceDeleted"),
                LocalizationService.Get("EngineeringSourceIdentifier") + ": " + id,
                id,
                true);
        }

        // Without a studio, devices, connections and folders are passed as null.
        var reference = new TagReferenceViewModel(
            source,
            studio?.ProjectDevices,
            studio?.ProjectConnections,
            includeSourceGroup: true,
            folders: studio?.Project.Folders.ToArray());
        return new(reference.DisplayName, reference.FullPath,
            LocalizationService.Get("EngineeringSourceTypeState", source.DataType, LocalizationService.Get("EngineeringSourceBound")),
            reference.ToolTip, id, false);
    }
}
