/*
 * Supervises the Runtime as a single child process for the agent. Start, stop and restart are
 * serialised by one semaphore and do their work in StartCoreAsync and StopCoreAsync. A lock object
 * guards the process handle, the per-start token, address and pinned fingerprint, and the exit
 * bookkeeping that process callbacks write from other threads. CallRuntimeAsync uses the address
 * and token remembered at start for /health polling and the shutdown request. Output lines go to a
 * bounded in-memory log, and the latest stderr block is kept to explain an exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Agent;

/// <summary>
/// Every operation returns a fresh snapshot, so callers see the resulting state without reading
/// Snapshot again.
/// </summary>
public interface IRuntimeEngineController
{
    RuntimeEngineSnapshot Snapshot { get; }
    IReadOnlyList<string> RecentLogs { get; }

    Task<RuntimeEngineSnapshot> StartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default);
    Task<RuntimeEngineSnapshot> StopAsync(CancellationToken cancellationToken = default);
    Task<RuntimeEngineSnapshot> RestartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default);
    Task<(bool Passed, string Message)> WaitUntilHealthyAsync(RuntimeReleaseDescriptor release, TimeSpan timeout, CancellationToken cancellationToken = default);
}

public interface IRuntimeStorageCapacityProvider
{
    long GetAvailableFreeSpace(string path);
}

/// <summary>
/// Runs the DrareTor Runtime as a child process for the current release: starts it with the release's package, the
/// agent-owned data directory, the HMI URLs and a fresh control token, gates on its <c>/health</c>, stops it through
/// <c>/api/internal/shutdown</c> (killing it after a timeout) and, as a hosted service, auto-starts the current release.
/// </summary>
public sealed class RuntimeEngineController : IRuntimeEngineController, IHostedService, IDisposable
{
    /// <summary>The environment variable the Runtime reads its internal control token from.</summary>
    public const string ControlTokenVariable = "DRARETOR_RUNTIME_CONTROL_TOKEN";

    /// <summary>
    /// Upper bound on lines held in _logs; AddLog drops the oldest once the count passes it.
    /// </summary>
    private const int MaxLogLines = 1000;
    /// <summary>
    /// How long StopCoreAsync waits after a successful shutdown request before it kills the process
    /// tree.
    /// </summary>
    private static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(15);

    private readonly RuntimeAgentOptions _options;
    private readonly RuntimeAgentStateStore _store;
    private readonly ILogger<RuntimeEngineController> _logger;
    /// <summary>
    /// Serialises start, stop and restart so two of them never interleave; WaitUntilHealthyAsync
    /// and CallRuntimeAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentQueue<string> _logs = new();
    /// <summary>
    /// Guards the mutable fields below, which are also written from the process's Exited and output
    /// callbacks on other threads.
    /// </summary>
    private readonly object _sync = new();
    private readonly HttpClient _http;
    private Process? _process;
    private RuntimeReleaseDescriptor? _release;
    private DateTimeOffset? _startedAtUtc;
    private string? _lastError;
    private RuntimeChildExitSnapshot? _lastExit;
    private string? _lastStandardError;
    /// <summary>
    /// Bearer token for the current child, regenerated on every start.
    /// </summary>
    private string _controlToken = string.Empty;
    private Uri? _baseAddress;
    /// <summary>
    /// Fingerprint of the agent certificate when the first HMI URL is HTTPS; null over HTTP, where
    /// only normal certificate validation applies.
    /// </summary>
    private string? _pinnedFingerprint;
    /// <summary>
    /// _stopRequested marks an exit as asked for, so RecordExit does not report it as an error, and
    /// _forced notes that StopCoreAsync had to kill the child.
    /// </summary>
    private bool _stopRequested;
    private bool _forced;
    /// <summary>
    /// Stops RecordExit from writing a second record when both the Exited event and StopCoreAsync
    /// report the same exit.
    /// </summary>
    private bool _exitRecorded;
    /// <summary>
    /// True while the most recent log line came from stderr, so that consecutive stderr lines are
    /// merged into one block.
    /// </summary>
    private bool _stderrBlockOpen;

    public RuntimeEngineController(RuntimeAgentOptions options, RuntimeAgentStateStore store, ILogger<RuntimeEngineController> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger;
        // The validation callback reads _pinnedFingerprint at each handshake, so it follows
        // whatever the latest start pinned; the 30 second timeout also bounds each /health poll.
        _http = new HttpClient(new HttpClientHandler
        {
            // The Runtime serves the agent's own certificate; trust exactly that one.
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None
                || (certificate is not null && _pinnedFingerprint is not null
                    && string.Equals(RuntimeAgentCertificate.Fingerprint(certificate), _pinnedFingerprint, StringComparison.Ordinal))
        })
        { Timeout = TimeSpan.FromSeconds(30) };
    }

    public RuntimeEngineSnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                // Process id and start time are shown only while the child runs; release fields,
                // last error and last exit stay after it exits so the cause remains visible.
                var running = _process is not null && !_process.HasExited;
                return new RuntimeEngineSnapshot(running, running ? _process!.Id : null, _release?.Id, _release?.ProjectId,
                    _release?.PackageSha256, running ? _startedAtUtc : null, _lastError, _lastExit);
            }
        }
    }

    /// <summary>
    /// Copies the queue at call time, giving a stable list while new lines keep arriving.
    /// </summary>
    public IReadOnlyList<string> RecentLogs => _logs.ToArray();

    public async Task<RuntimeEngineSnapshot> StartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        await _gate.WaitAsync(cancellationToken);
        try { return await StartCoreAsync(release, cancellationToken); }
        finally { _gate.Release(); }
    }

    public async Task<RuntimeEngineSnapshot> StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await StopCoreAsync(cancellationToken); }
        finally { _gate.Release(); }
    }

    public async Task<RuntimeEngineSnapshot> RestartAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Stop and start share one hold of the gate, so no other start or stop can run between
            // them.
            await StopCoreAsync(cancellationToken);
            return await StartCoreAsync(release, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Polls the Runtime's <c>/health</c> until it reports this release's project and content hash from the child's process id.</summary>
    public async Task<(bool Passed, string Message)> WaitUntilHealthyAsync(RuntimeReleaseDescriptor release, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        // The deadline is checked after each attempt, so even a zero timeout makes one request;
        // with 10 seconds and quick answers that is roughly 40 polls, 250 ms apart.
        var deadline = DateTimeOffset.UtcNow + timeout;
        var last = "The Runtime did not answer /health.";
        while (true)
        {
            Process? process;
            lock (_sync) process = _process;
            // An exited child ends the wait at once, appending the last stderr block to the
            // message when there is one.
            if (process is null || process.HasExited)
            {
                return (false, "The Runtime process exited before it became healthy." + (_lastStandardError is null ? string.Empty : " " + _lastStandardError));
            }

            var call = await CallRuntimeAsync(HttpMethod.Get, "health", null, cancellationToken);
            if (call.Success)
            {
                using var document = JsonDocument.Parse(call.Body);
                var root = document.RootElement;
                var project = root.TryGetProperty("project", out var value) ? value.GetString() : null;
                var hash = root.TryGetProperty("hash", out value) ? value.GetString() : null;
                // A missing or non-integer processId becomes 0, which never equals the child's id,
                // so polling continues.
                var processId = root.TryGetProperty("processId", out value) && value.TryGetInt32(out var id) ? id : 0;
                // Project id must match exactly, the content hash ignoring case, and the process
                // id must be the child's own, so an answer from another process on the same
                // address does not count.
                if (project == release.ProjectId && string.Equals(hash, release.PackageContentSha256, StringComparison.OrdinalIgnoreCase) && processId == process.Id)
                {
                    return (true, $"Runtime process {process.Id} serves project '{project}'.");
                }

                // Kept so that a timeout reports the latest mismatch instead of a generic message.
                last = $"/health reports project '{project}', hash '{hash}', process {processId}; expected '{release.ProjectId}', '{release.PackageContentSha256}', {process.Id}.";
            }
            else
            {
                last = call.Error ?? $"/health answered HTTP {call.StatusCode}.";
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return (false, last);
            }

            await Task.Delay(250, cancellationToken);
        }
    }

    /// <summary>Calls the running Runtime over its first HMI URL with the control token as bearer.</summary>
    public async Task<(bool Success, string Body, int StatusCode, string? Error)> CallRuntimeAsync(HttpMethod method, string relativePath, HttpContent? content, CancellationToken cancellationToken)
    {
        Uri? baseAddress;
        string token;
        lock (_sync)
        {
            // With no running child the call fails with 409 and no network request is made.
            if (_process is null || _process.HasExited || _baseAddress is null)
            {
                return (false, string.Empty, StatusCodes.Status409Conflict, "The Runtime is not running.");
            }

            // Address and token are copied together under the lock, so one request never mixes
            // values from two starts.
            baseAddress = _baseAddress;
            token = _controlToken;
        }

        try
        {
            using var request = new HttpRequestMessage(method, new Uri(baseAddress, relativePath)) { Content = content };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, body, (int)response.StatusCode, null)
                : (false, body, (int)response.StatusCode, $"The Runtime answered HTTP {(int)response.StatusCode}: {body}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Transport errors and client timeouts become 502; the filter lets a cancellation
            // requested by the caller propagate instead.
            return (false, string.Empty, StatusCodes.Status502BadGateway, exception.Message);
        }
    }

    async Task IHostedService.StartAsync(CancellationToken cancellationToken)
    {
        // Auto-start needs both the AutoStart flag and a current release id; otherwise the agent
        // runs with no child.
        var state = await _store.ReadAsync(cancellationToken);
        if (!state.AutoStart || string.IsNullOrWhiteSpace(state.CurrentReleaseId))
        {
            return;
        }

        var release = await _store.ReadReleaseAsync(state.CurrentReleaseId, cancellationToken);
        if (release is null)
        {
            // Stored in _lastError so the missing release shows in Snapshot, not only in the host
            // log.
            lock (_sync) _lastError = $"Current release '{state.CurrentReleaseId}' was not found; the Runtime was not started.";
            _logger.LogWarning("Current release {ReleaseId} was not found; the Runtime was not started.", state.CurrentReleaseId);
            return;
        }

        try
        {
            // Start failures are logged and swallowed, so the agent host keeps running without a
            // child.
            await StartAsync(release, cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            _logger.LogError(exception, "Could not start the Runtime for release {ReleaseId}.", release.Id);
        }
    }

    /// <summary>
    /// Ignores the host's token so a short shutdown deadline cannot cut off the graceful stop or
    /// the wait after a kill.
    /// </summary>
    async Task IHostedService.StopAsync(CancellationToken cancellationToken) => await StopAsync(CancellationToken.None);

    public void Dispose()
    {
        // Releases only the HTTP client and the process handle; stopping the child happens in
        // IHostedService.StopAsync.
        _http.Dispose();
        _process?.Dispose();
    }

    private async Task<RuntimeEngineSnapshot> StartCoreAsync(RuntimeReleaseDescriptor release, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // A running child is returned as is, even for another release; RestartAsync stops it
            // first. Reading Snapshot inside the lock works because Monitor locks are reentrant.
            if (_process is not null && !_process.HasExited)
            {
                return Snapshot;
            }
        }

        var state = await _store.ReadAsync(cancellationToken);
        var urls = state.HmiUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var first = new Uri(urls[0]);
        var host = first.Host is "0.0.0.0" or "*" or "+" or "[::]" or "::" ? "127.0.0.1" : first.Host;
        var baseAddress = new UriBuilder(first.Scheme, host, first.Port, "/").Uri;

        var start = CreateStartInfo();
        foreach (var argument in new[] { "--package", release.PackagePath, "--data", _store.RuntimeDataDirectory, "--urls", state.HmiUrls })
        {
            start.ArgumentList.Add(argument);
        }

        string? pinned = null;
        // HTTPS needs the certificate path for the child and its fingerprint for the pinned
        // validation in the HTTP client.
        if (first.Scheme == Uri.UriSchemeHttps)
        {
            start.ArgumentList.Add("--https-certificate");
            start.ArgumentList.Add(RuntimeAgentCertificate.FilePath(_options));
            var passwordFile = _options.CertificatePasswordFile ?? RuntimeAgentCertificate.ChildPasswordPath(_options);
            // The password file is passed when a password is configured or the file exists; its
            // path comes from options or the default child password path.
            if (RuntimeAgentCertificate.UsesPassword(_options) || File.Exists(passwordFile))
            {
                start.ArgumentList.Add("--https-certificate-password-file");
                start.ArgumentList.Add(passwordFile);
            }
            // The certificate is loaded only to compute the fingerprint and is disposed right
            // after.
            using var certificate = RuntimeAgentCertificate.Load(_options);
            pinned = RuntimeAgentCertificate.Fingerprint(certificate);
        }

        // The child reads the token from its environment, and CallRuntimeAsync sends the same
        // value as bearer.
        var token = AgentSecretHasher.NewSecret();
        start.Environment[ControlTokenVariable] = token;
        Directory.CreateDirectory(_store.RuntimeDataDirectory);

        // EnableRaisingEvents is required for Exited to fire, which is how an unrequested exit
        // reaches RecordExit.
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, line) => AddLog(line.Data, error: false);
        process.ErrorDataReceived += (_, line) => AddLog(line.Data, error: true);
        process.Exited += (_, _) => RecordExit(process);
        // Per-start state is reset before Start so the new child's callbacks see clean flags and
        // its own token, address and fingerprint.
        lock (_sync)
        {
            _stopRequested = false;
            _forced = false;
            _exitRecorded = false;
            _lastStandardError = null;
            _stderrBlockOpen = false;
            _controlToken = token;
            _baseAddress = baseAddress;
            _pinnedFingerprint = pinned;
            _release = release;
        }

        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // After a failed launch, _process still points at the previous process; the new handle
            // is disposed and the error is stored and rethrown.
            lock (_sync) _lastError = $"The Runtime '{start.FileName}' could not be started: {exception.Message}";
            process.Dispose();
            throw new InvalidOperationException(_lastError, exception);
        }

        // Output and error events start firing only from here on.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Process? previous;
        lock (_sync)
        {
            previous = _process;
            _process = process;
            _startedAtUtc = DateTimeOffset.UtcNow;
            _lastError = null;
        }

        previous?.Dispose();
        // If the child exited before it became _process, RecordExit in the Exited handler returned
        // early on the reference check, so the exit is recorded here instead.
        if (process.HasExited)
        {
            RecordExit(process);
        }

        AddLog($"Agent: started Runtime process {process.Id} for release {release.Id} on {state.HmiUrls}.", error: false);
        _logger.LogInformation("Runtime process {ProcessId} started for release {ReleaseId}.", process.Id, release.Id);
        return Snapshot;
    }

    private async Task<RuntimeEngineSnapshot> StopCoreAsync(CancellationToken cancellationToken)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            if (process is null || process.HasExited)
            {
                return Snapshot;
            }

            _stopRequested = true;
        }

        var shutdown = await CallRuntimeAsync(HttpMethod.Post, "api/internal/shutdown", null, cancellationToken);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // A failed shutdown request sets a zero timeout, so the child is killed at once, for
            // example after a 401 from the Runtime; a successful one gives it GracefulStopTimeout.
            timeout.CancelAfter(shutdown.Success ? GracefulStopTimeout : TimeSpan.Zero);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only on the stop timeout, not when the caller cancels; the whole tree is
                // killed and the wait after it ignores cancellation.
                lock (_sync) _forced = true;
                AddLog($"Agent: Runtime process {process.Id} did not stop gracefully ({shutdown.Error ?? "timeout"}); killing it.", error: false);
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
        }

        // Records the exit even if the Exited event has not run yet; _exitRecorded keeps the later
        // event from recording it twice.
        RecordExit(process);
        return Snapshot;
    }

    private ProcessStartInfo CreateStartInfo()
    {
        var executable = _options.RuntimeExecutable;
        var library = Path.ChangeExtension(executable, ".dll");
        ProcessStartInfo start;
        // A file that is not a .dll runs directly; otherwise the .dll with the same base name runs
        // through DOTNET_HOST_PATH or dotnet, so a missing /opt/rt/Runtime falls back to dotnet
        // /opt/rt/Runtime.dll.
        if (File.Exists(executable) && !executable.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            start = new ProcessStartInfo(executable);
        }
        else if (File.Exists(library))
        {
            start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host ? host : "dotnet");
            // The .dll comes first, so the arguments StartCoreAsync adds follow it.
            start.ArgumentList.Add(library);
        }
        else
        {
            lock (_sync) _lastError = $"The Runtime executable '{executable}' was not found.";
            throw new InvalidOperationException(_lastError);
        }

        // Redirection is required for BeginOutputReadLine and BeginErrorReadLine in
        // StartCoreAsync.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // Runs in the executable's folder, falling back to the data directory when the path has no
        // folder part.
        start.WorkingDirectory = Path.GetDirectoryName(library) ?? _store.RuntimeDataDirectory;
        return start;
    }

    private void RecordExit(Process process)
    {
        lock (_sync)
        {
            // Ignores exits of a process that is no longer current and any second report of the
            // same exit.
            if (!ReferenceEquals(process, _process) || _exitRecorded)
            {
                return;
            }

            _exitRecorded = true;

            var exitCode = process.ExitCode;
            // Graceful means a stop was requested and no kill was needed; the record also carries
            // the last stderr block and the logs folder under the data directory.
            _lastExit = new RuntimeChildExitSnapshot(process.Id, exitCode, _stopRequested, _stopRequested && !_forced, _forced,
                DateTimeOffset.UtcNow, _lastStandardError ?? string.Empty, Path.Combine(_store.RuntimeDataDirectory, "logs"));
            // Only an exit nobody asked for sets _lastError.
            if (!_stopRequested)
            {
                _lastError = $"The Runtime process {process.Id} exited unexpectedly with code {exitCode}.";
            }
        }

        AddLog($"Agent: Runtime process {process.Id} exited with code {process.ExitCode}.", error: false);
    }

    private void AddLog(string? line, bool error)
    {
        // Null data marks the end of a redirected stream and is not logged.
        if (line is null)
        {
            return;
        }

        // The last block of consecutive stderr lines (an unhandled exception, for example) describes an exit best.
        lock (_sync)
        {
            if (error)
            {
                // A stderr line after a stdout line starts a new block; later stderr lines are
                // appended until it holds 21 lines (20 newlines), then dropped, so a 30-line stack
                // trace keeps its first 21.
                _lastStandardError = _stderrBlockOpen && _lastStandardError is { } previous && previous.Count(c => c == '\n') < 20
                    ? previous + "\n" + line
                    : _stderrBlockOpen ? _lastStandardError : line;
            }

            _stderrBlockOpen = error;
        }

        // Every line also goes to the bounded log, with stderr lines prefixed.
        _logs.Enqueue(error ? "stderr: " + line : line);
        // Removes the oldest entries until at most MaxLogLines remain; a failed TryDequeue also
        // ends the loop.
        while (_logs.Count > MaxLogLines && _logs.TryDequeue(out _))
        {
        }
    }
}
