namespace DrareTor.Studio.Services;

/// <summary>The Runtime child process the Studio's local preview runs (<see cref="SystemStudioRuntimeProcess"/>).</summary>
public interface IStudioRuntimeProcess : IDisposable
{
    event Action? Exited;
    event Action<string>? OutputReceived;
    event Action<string>? ErrorReceived;

    int Id { get; }
    bool HasExited { get; }

    bool Start();
    void BeginOutputReadLine();
    void BeginErrorReadLine();
    Task WaitForExitAsync(CancellationToken cancellationToken);
    void Kill(bool entireProcessTree);
}
