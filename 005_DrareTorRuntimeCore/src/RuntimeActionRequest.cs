using System.Text.Json;

namespace DrareTor.Runtime.Core;

/// <summary>
/// A screen event raised in the viewer: the screen (or faceplate) it happened on, the node that raised it
/// (none for the screen's own events), the event's name (an <see cref="DrareTor.ProjectModel.HmiEventType"/>)
/// and the value an action may use as <c>$event</c>.
/// </summary>
public sealed record RuntimeActionRequest(
    string? ScreenId,
    string? NodeId,
    string EventId,
    JsonElement? Value = null);
