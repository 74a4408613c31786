namespace DrareTor.ProjectModel;

/// <summary>
/// Four clock display orders; TemporalNode starts with Time, value 3.
/// </summary>
public enum ClockDisplayMode
{
	Date = 0,
	DateTime = 1,
	TimeDate = 2,
	Time = 3
}
