namespace DrareTor.Studio.Services;

public static partial class RuntimeTagDiagnosticService
{
    /// <summary>
    /// The control token of the Studio's local Runtime preview (<see cref="StudioRuntimeController.ControlToken"/>),
    /// which tag probes against that runtime authenticate with; null while no preview runs.
    /// </summary>
    public static Func<string?>? AccessTokenProvider { get; set; }
}
