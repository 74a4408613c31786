/*
 * Stores the settings of an event badge: which journal events it counts, how often it refreshes,
 * its three state colors and what a click does. Every property has an initializer default, and
 * Kind is the fixed string EventIndicator.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// A small alarm/event badge bound directly to an event-journal snapshot.
/// </summary>
public sealed class EventIndicatorNode : SceneNode
{
    public EventIndicatorSource Source { get; set; } = EventIndicatorSource.Unacknowledged;
    public string Filter { get; set; } = string.Empty;
    public string JournalId { get; set; } = string.Empty;
    public string ObjectFilter { get; set; } = string.Empty;
    /// <summary>
    /// Interval in milliseconds; the default 1000 means one refresh per second.
    /// </summary>
    public int RefreshIntervalMs { get; set; } = 1000;
    /// <summary>
    /// Semicolon-separated condition names kept as text; nothing here parses them.
    /// </summary>
    public string Conditions { get; set; } = "Low;High;BadQuality";
    public bool ShowCount { get; set; } = true;
    public bool BlinkOnNew { get; set; } = true;
    public string NormalColor { get; set; } = "#35C77A";
    public string WarningColor { get; set; } = "#E6B93A";
    public string AlarmColor { get; set; } = "#F06A6A";
    public ButtonActionType ClickAction { get; set; } = ButtonActionType.NavigateScreen;
    public string ActionTarget { get; set; } = string.Empty;

    public EventIndicatorNode(string id) : base(id)
    {
    }

    public override string Kind => "EventIndicator";
}
