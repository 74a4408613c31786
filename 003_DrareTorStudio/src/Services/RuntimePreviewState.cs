namespace DrareTor.Studio.Services;

/// <summary>The state of the Studio's local Runtime preview process.</summary>
public enum RuntimePreviewState
{
    Stopped,
    Starting,
    Running,
    Error
}
