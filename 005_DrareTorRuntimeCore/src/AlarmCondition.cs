namespace DrareTor.Runtime.Core;

/// <summary>Why an alarm is raised on a tag.</summary>
public enum AlarmCondition
{
    BadQuality,
    Low,
    High,
}
