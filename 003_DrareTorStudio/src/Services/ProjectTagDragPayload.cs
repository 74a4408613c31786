/*
 * Packages a project tag for drag and drop as JSON tied to the open project's context token and
 * workspace revision. CreateData calls Capture, then adds the serialized record under the Version
 * format; TryRead looks up that format on the drop side and checks the fields of the record it
 * reads back.
 */
using System.Text.Json;
using System.Windows;
using DrareTor.ProjectModel;
using DrareTor.Studio.ViewModels;

namespace DrareTor.Studio.Services;

/// <summary>
/// Carries a project tag, scoped to the open project and its revision, to drop targets.
/// </summary>
internal sealed record ProjectTagDragPayload(
    string Format,
    string Opening,
    long Revision,
    string TagId,
    TagDataType DataType,
    bool Writable)
{
    /// <summary>
    /// Used both as the data format name and as the Format field inside the JSON, so TryRead
    /// rejects records with any other Format value.
    /// </summary>
    internal const string Version = "DrareTor.ProjectTag.Scoped/1";

    /// <summary>Captures the drag payload for the current opening; fails if the tag is no longer part of the project.</summary>
    internal static ProjectTagDragPayload Capture(StudioViewModel studio, TagDefinition tag)
    {
        var opening = studio.ProjectContextToken;
        // The check uses reference identity, so an equal but different TagDefinition instance
        // counts as stale, and a null token means no project is open.
        if (opening is null || !studio.ProjectTags.Any(current => ReferenceEquals(current, tag)))
            throw new InvalidOperationException(LocalizationService.Get("ObjectWindowStale"));

        return new ProjectTagDragPayload(
            Version,
            opening,
            studio.WorkspaceRevision,
            tag.Id,
            tag.DataType,
            tag.Writable);
    }

    internal static DataObject CreateData(StudioViewModel studio, TagDefinition tag)
    {
        // Capture runs first, so a stale tag throws before any data object is built.
        var payload = Capture(studio, tag);
        var data = Controls.RendererHost.CreateProjectTagDragData(tag.Id);
        data.SetData(Version, JsonSerializer.Serialize(payload));
        return data;
    }

    internal static bool TryRead(System.Windows.IDataObject data, out ProjectTagDragPayload? payload)
    {
        payload = null;
        try
        {
            // Anything but a string of at most 4096 characters is refused before parsing.
            if (!data.GetDataPresent(Version) || data.GetData(Version) is not string json || json.Length > 4096)
                return false;

            payload = JsonSerializer.Deserialize<ProjectTagDragPayload>(json);
            return payload is not null
                && payload.Format == Version
                && !string.IsNullOrWhiteSpace(payload.Opening)
                && !string.IsNullOrWhiteSpace(payload.TagId)
                && Enum.IsDefined(payload.DataType);
        }
        catch (JsonException)
        {
            // Only JSON errors become false here; other exceptions still propagate to the caller.
            return false;
        }
    }
}
