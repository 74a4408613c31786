/*
 * Holds the settings of a clock, date/time, time or duration component. The constructor picks a
 * default Format string from the kind, and Kind is the TemporalKind name.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Displays or edits a time-of-day, calendar date, combined date/time, or duration value.
/// </summary>
public sealed class TemporalNode : SceneNode
{
    public TemporalNode(string id, TemporalKind temporalKind)
        : base(id)
    {
        TemporalKind = temporalKind;
        Binding = string.Empty;
        Command = string.Empty;
        ClockDisplayMode = ClockDisplayMode.Time;
        // DateFormat and TimeFormat are set apart from Format and keep these values for every
        // kind.
        DateFormat = "yyyy-MM-dd";
        TimeFormat = "HH:mm:ss";
        // Clock and Time get HH:mm:ss and DateTime gets yyyy-MM-dd HH:mm:ss; every other kind
        // falls to d.hh:mm:ss. Changing TemporalKind later does not update Format.
        Format = temporalKind switch
        {
            TemporalKind.Clock => "HH:mm:ss",
            TemporalKind.DateTime => "yyyy-MM-dd HH:mm:ss",
            TemporalKind.Time => "HH:mm:ss",
            _ => "d.hh:mm:ss"
        };
        TimeZoneId = string.Empty;
        ShowSeconds = true;
        // Step of 1 paired with Seconds as the duration unit.
        StepSeconds = 1;
        DurationUnit = DurationUnit.Seconds;
    }

    public override string Kind => TemporalKind.ToString();
    public TemporalKind TemporalKind { get; set; }
    public string Binding { get; set; }
    public string Command { get; set; }
    /// <summary>
    /// Source, Editable, BlinkSeparator and AllowNegative are not set in the constructor and start
    /// at zero or false.
    /// </summary>
    public TemporalSource Source { get; set; }
    public bool Editable { get; set; }
    public ClockDisplayMode ClockDisplayMode { get; set; }
    public string DateFormat { get; set; }
    public string TimeFormat { get; set; }
    public string Format { get; set; }
    public string TimeZoneId { get; set; }
    public bool ShowSeconds { get; set; }
    public bool BlinkSeparator { get; set; }
    public int StepSeconds { get; set; }
    public DurationUnit DurationUnit { get; set; }
    public bool AllowNegative { get; set; }
    public bool ConfirmWrite { get; set; }
}
