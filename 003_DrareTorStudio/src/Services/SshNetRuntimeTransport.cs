/*
 * ConnectAsync opens an SSH command session, and the first UploadAsync lazily opens an SFTP
 * session. Both sessions are built by CreateConnectionInfo and share OnHostKeyReceived. That
 * handler records the presented key in _hostKey. Unless the settings only capture the key, it
 * compares the key's SHA-256 fingerprint with the pinned one, and on a mismatch stores the
 * exception in _hostKeyFailure and withdraws trust so the handshake stops. ConnectAsync must
 * succeed before RunAsync, which rejects a session that is missing or no longer connected. In
 * capture-only mode the handshake is refused on purpose and ConnectAsync returns the key it read.
 * Dispose releases both clients.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DrareTor.Studio.Services;

/// <summary>
/// The SSH transport over SSH.NET: one command session and one SFTP session to the node, both checked
/// against the pinned SHA-256 host-key fingerprint before anything is authenticated.
/// </summary>
public sealed class SshNetRuntimeTransport(RuntimeSshConnectionSettings settings) : IRuntimeSshTransport
{
    private readonly RuntimeSshConnectionSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    private SshClient? _ssh;
    private SftpClient? _sftp;
    private RuntimeSshHostKeyInfo? _hostKey;
    private Exception? _hostKeyFailure;

    public async Task<RuntimeSshHostKeyInfo> ConnectAsync(CancellationToken cancellationToken)
    {
        // Verification needs a pinned fingerprint, and only capture-only mode may connect without
        // one, so a blank fingerprint fails before any network traffic.
        if (!_settings.CaptureHostKeyOnly && string.IsNullOrWhiteSpace(_settings.ExpectedHostKeyFingerprint))
            throw new RuntimeSshHostKeyRequiredException();

        _ssh = new SshClient(CreateConnectionInfo());
        // The handler must be attached before connecting, because the host key arrives during the
        // key exchange inside ConnectAsync.
        _ssh.HostKeyReceived += OnHostKeyReceived;
        try
        {
            await _ssh.ConnectAsync(cancellationToken);
        }
        catch (SshConnectionException) when (_settings.CaptureHostKeyOnly && _hostKey is not null)
        {
            // The key was read and the handshake refused on purpose: nothing was authenticated.
            return _hostKey;
        }
        catch (SshConnectionException) when (_hostKeyFailure is not null)
        {
            // A refused key surfaces from SSH.NET as a generic connection error; the stored
            // mismatch exception is rethrown instead, so the caller learns both the expected and
            // the presented fingerprint.
            throw _hostKeyFailure;
        }

        // Checked again in case the connect returned without throwing after the handler recorded a
        // mismatch.
        if (_hostKeyFailure is not null)
            throw _hostKeyFailure;
        // A connect that raised no host-key event leaves _hostKey null, which is reported as a
        // connection error.
        return _hostKey ?? throw new SshConnectionException("The node did not present an SSH host key.");
    }

    public async Task<RuntimeSshCommandResult> RunAsync(string command, CancellationToken cancellationToken)
    {
        // Commands can run only after ConnectAsync has succeeded; a missing or dropped session is
        // rejected rather than reconnected.
        var client = _ssh is { IsConnected: true } ? _ssh : throw new InvalidOperationException("The SSH session is not connected.");
        using var sshCommand = client.CreateCommand(command);
        // Each command is bounded by the configured operation timeout, not by the connect timeout.
        sshCommand.CommandTimeout = _settings.OperationTimeout;
        await sshCommand.ExecuteAsync(cancellationToken);
        // Null output or error text becomes an empty string before the result decodes its error
        // stream.
        return new RuntimeSshCommandResult(
            sshCommand.ExitStatus,
            sshCommand.ExitSignal,
            sshCommand.Result ?? string.Empty,
            sshCommand.Error ?? string.Empty).WithDecodedErrorStream();
    }

    public async Task<string> UploadAsync(Stream content, string fileName, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // The SFTP session opens on the first upload only and is reused afterwards; its host key
        // goes through the same handler and shared fields.
        if (_sftp is null)
        {
            _sftp = new SftpClient(CreateConnectionInfo());
            _sftp.HostKeyReceived += OnHostKeyReceived;
            _sftp.OperationTimeout = _settings.OperationTimeout;
            await _sftp.ConnectAsync(cancellationToken);
            // Checked right after connecting, so a mismatch recorded by the handler aborts the
            // upload before any file is written.
            if (_hostKeyFailure is not null)
                throw _hostKeyFailure;
        }

        // The file lands in the SFTP working directory, and trimming a trailing slash avoids a
        // doubled separator: "/home/u/" plus "a.zip" gives "/home/u/a.zip".
        var remotePath = _sftp.WorkingDirectory.TrimEnd('/') + "/" + fileName;
        await _sftp.UploadFileAsync(
            content,
            remotePath,
            progress is null ? null : new Progress<UploadFileProgressReport>(report => progress.Report((long)report.TotalBytesUploaded)),
            cancellationToken);
        // Windows OpenSSH names drives as "/C:/..."; the shell there expects "C:\...".
        return remotePath.Length > 2 && remotePath[0] == '/' && remotePath[2] == ':'
            ? remotePath[1..].Replace('/', '\\')
            : remotePath;
    }

    public void Dispose()
    {
        _sftp?.Dispose();
        _ssh?.Dispose();
    }

    /// <summary>
    /// Offers key authentication first when a key is configured, then the password, and falls back
    /// to the none method when neither is set, so the method list is never empty.
    /// </summary>
    private ConnectionInfo CreateConnectionInfo()
    {
        var methods = new List<AuthenticationMethod>();
        if (_settings.HasPrivateKey)
        {
            // The passphrase overload is used only for a non-empty passphrase.
            var key = string.IsNullOrEmpty(_settings.PrivateKeyPassphrase)
                ? new PrivateKeyFile(_settings.PrivateKeyPath!)
                : new PrivateKeyFile(_settings.PrivateKeyPath!, _settings.PrivateKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(_settings.Username, key));
        }

        if (_settings.HasPassword)
            methods.Add(new PasswordAuthenticationMethod(_settings.Username, _settings.Password));
        if (methods.Count == 0)
            methods.Add(new NoneAuthenticationMethod(_settings.Username));
        return new ConnectionInfo(_settings.Host, _settings.Port, _settings.Username, methods.ToArray())
        {
            Timeout = _settings.ConnectTimeout
        };
    }

    private void OnHostKeyReceived(object? sender, HostKeyEventArgs eventArgs)
    {
        // The "SHA256:" prefix gives the form stored in the host-key info and passed to the
        // fingerprint comparison.
        var actual = "SHA256:" + eventArgs.FingerPrintSHA256;
        _hostKey = new RuntimeSshHostKeyInfo(eventArgs.HostKeyName, actual, eventArgs.KeyLength);
        if (_settings.CaptureHostKeyOnly)
        {
            // Refusing trust right after recording the key ends the handshake before
            // authentication; ConnectAsync then catches the resulting error and returns the
            // captured key.
            eventArgs.CanTrust = false;
            return;
        }

        // For the command session, ConnectAsync has already rejected a blank fingerprint outside
        // capture-only mode before this handler can run.
        var expected = _settings.ExpectedHostKeyFingerprint!;
        if (!RuntimeSshFingerprint.Equals(expected, actual))
        {
            // The expected value is normalized for the message, and withdrawing trust makes the
            // connect fail so the caller can rethrow this stored exception.
            _hostKeyFailure = new RuntimeSshHostKeyMismatchException(RuntimeSshFingerprint.Normalize(expected), actual);
            eventArgs.CanTrust = false;
        }
    }
}
