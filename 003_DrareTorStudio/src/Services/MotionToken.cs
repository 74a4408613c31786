namespace DrareTor.Studio.Services;

/// <summary>Named durations of the Studio's animations (see <see cref="StudioMotion.Duration"/>).</summary>
public enum MotionToken
{
    Fast,
    Normal,
    WindowEnter,
    WindowExit
}
