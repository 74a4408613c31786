namespace DrareTor.Runtime.Core;

/// <summary>A change in an alarm's life.</summary>
public enum AlarmTransition
{
    Activated,
    Cleared,
    Acknowledged,
}
