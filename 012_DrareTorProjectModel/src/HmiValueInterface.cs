namespace DrareTor.ProjectModel;


/// <summary>Local HMI sources that do not represent device tags.</summary>
public enum TemporalSource
{
    /// <summary>System-local time.</summary>
    SystemLocal,

    /// <summary>Coordinated universal time.</summary>
    Utc,

    /// <summary>Time supplied by a device or project tag.</summary>
    Tag,
}

/// <summary>Temporal operator used by a text interface.</summary>
public enum TemporalKind
{
    /// <summary>Clock.</summary>
    Clock,

    /// <summary>DateTime.</summary>
    DateTime,

    /// <summary>Time.</summary>
    Time,

    /// <summary>Interval.</summary>
    Interval,
}

/// <summary>Legacy duration setter unit retained for compatibility.</summary>
public enum DurationUnit
{
    /// <summary>Milliseconds.</summary>
    Milliseconds,

    /// <summary>Seconds.</summary>
    Seconds,

    /// <summary>Minutes.</summary>
    Minutes,
}

/// <summary>Boolean range selected for sector shading.</summary>
public enum EventIndicatorSource
{
    /// <summary>Active range.</summary>
    Active,

    /// <summary>Unacknowledged range.</summary>
    Unacknowledged,
}

/// <summary>Text growth behavior when the rendered value is larger than its element.</summary>
public enum TextOverflowMode
{
    /// <summary>Ellipsis.</summary>
    Ellipsis,

    /// <summary>Clip.</summary>
    Clip,

    /// <summary>Wrap.</summary>
    Wrap,

    /// <summary>Marquee.</summary>
    Marquee,

    /// <summary>Visible.</summary>
    Visible,
}

/// <summary>Operator-input edit phase that initiates writing to its target.</summary>
public enum ValueWriteTrigger
{
    /// <summary>Write after Enter is accepted.</summary>
    Enter,

    /// <summary>Write after focus leaves the control.</summary>
    LostFocus,

    /// <summary>Write immediately for momentary controls.</summary>
    Immediate,

    /// <summary>Write when the control is released.</summary>
    Release,
}
