namespace DrareTor.Studio.Services;

/// <summary>One SSH session to a node: connect with a pinned host key, run commands, upload files.</summary>
public interface IRuntimeSshTransport : IDisposable
{
    /// <summary>Connects and authenticates; with <see cref="RuntimeSshConnectionSettings.CaptureHostKeyOnly"/> it only reads the host key.</summary>
    Task<RuntimeSshHostKeyInfo> ConnectAsync(CancellationToken cancellationToken);

    Task<RuntimeSshCommandResult> RunAsync(string command, CancellationToken cancellationToken);

    /// <summary>Uploads <paramref name="content"/> to a file named <paramref name="fileName"/> in the account's home directory and returns its absolute remote path.</summary>
    Task<string> UploadAsync(Stream content, string fileName, IProgress<long>? progress, CancellationToken cancellationToken);
}
