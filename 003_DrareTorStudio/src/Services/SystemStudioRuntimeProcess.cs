/*
 * Wraps a System.Diagnostics.Process behind IStudioRuntimeProcess. Start, output reading, waiting,
 * killing and disposal pass straight through, and the process's exit and line events are re-raised
 * as plain delegates. SafeNotify catches every exception a handler throws, so none escapes on the
 * threads that raise process events.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Path = System.IO.Path;

namespace DrareTor.Studio.Services;

internal sealed class SystemStudioRuntimeProcess : IStudioRuntimeProcess
{
    private readonly Process _process;

    public SystemStudioRuntimeProcess(ProcessStartInfo startInfo)
    {
        // Exited fires only with EnableRaisingEvents set.
        _process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        _process.Exited += (_, _) => SafeNotify(Exited);
        // Line events need redirected streams in the start info and a BeginOutputReadLine or
        // BeginErrorReadLine call after Start. At end of stream Data is null, and that null is
        // passed on unchanged.
        _process.OutputDataReceived += (_, eventArgs) => SafeNotify(OutputReceived, eventArgs.Data);
        _process.ErrorDataReceived += (_, eventArgs) => SafeNotify(ErrorReceived, eventArgs.Data);
    }

    public event Action? Exited;
    public event Action<string>? OutputReceived;
    public event Action<string>? ErrorReceived;

    public int Id => _process.Id;
    public bool HasExited => _process.HasExited;

    public bool Start() => _process.Start();
    public void BeginOutputReadLine() => _process.BeginOutputReadLine();
    public void BeginErrorReadLine() => _process.BeginErrorReadLine();
    public Task WaitForExitAsync(CancellationToken cancellationToken) => _process.WaitForExitAsync(cancellationToken);
    public void Kill(bool entireProcessTree) => _process.Kill(entireProcessTree);
    public void Dispose() => _process.Dispose();

    private static void SafeNotify(Action? handler)
    {
        try
        {
            handler?.Invoke();
        }
        catch
        {
            // Studio can close while an old Runtime log event is being delivered.
        }
    }

    private static void SafeNotify(Action<string>? handler, string value)
    {
        try
        {
            handler?.Invoke(value);
        }
        catch
        {
            // Process callbacks can race with window/application disposal.
        }
    }
}
