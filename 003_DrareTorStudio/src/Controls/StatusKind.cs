namespace DrareTor.Studio.Controls;

/// <summary>The state a status marker shows.</summary>
public enum StatusKind
{
    Idle,
    Busy,
    Ok,
    Warning,
    Error
}
