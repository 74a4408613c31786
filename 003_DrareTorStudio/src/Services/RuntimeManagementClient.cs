/*
 * Talks to a Runtime Agent's management HTTP API: it probes reachability, discovers and pins the
 * agent's TLS certificate, reads status, releases, logs and diagnostics, uploads and activates
 * project packages, and drives the engine. Most operations follow one path:
 * CreateAuthenticatedClientAsync reads the bearer token from the secret store, CreateHttpClient
 * builds a fresh HttpClient whose handler checks the server certificate against the target's
 * SHA-256 fingerprint, and the response is either turned into an HttpRequestException by
 * EnsureSuccessAsync or deserialized by ReadJsonAsync. The only state kept between calls is the
 * secret store and an optional injected handler; everything else is built per call from the
 * RuntimeTargetDefinition.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services;

public sealed class RuntimeManagementClient : IRuntimeManagementClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for request
    /// bodies and replies alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IRuntimeSecretStore _secrets;
    /// <summary>
    /// When set, this handler replaces the pinned handler in every client. No certificate callback
    /// is installed, so no fingerprint is observed, and clients never dispose it, so one handler
    /// serves many short-lived clients.
    /// </summary>
    private readonly HttpMessageHandler? _injectedHandler;

    public RuntimeManagementClient(IRuntimeSecretStore secrets, HttpMessageHandler? handler = null)
    {
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _injectedHandler = handler;
    }

    public Uri ManagementBaseAddress(RuntimeTargetDefinition target)
        => new UriBuilder(target.UseTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, target.Host, target.ManagementPort).Uri;

    /// <summary>
    /// Same scheme and host on the HMI port; no request in this class goes to this address.
    /// </summary>
    public Uri HmiBaseAddress(RuntimeTargetDefinition target)
        => new UriBuilder(target.UseTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, target.Host, target.HmiPort).Uri;

    /// <summary>
    /// Checks in two stages: an unauthenticated live probe shows whether the agent is reachable,
    /// then an authenticated info call shows whether the saved token is accepted. Each stage
    /// reports its own outcome instead of throwing.
    /// </summary>
    public async Task<RuntimeTargetConnectionTestResult> TestConnectionAsync(
        RuntimeTargetDefinition target,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With no token, no Authorization header is sent. The returned delegate is only read
            // after the request, because the certificate callback fills it during the TLS
            // handshake.
            using var liveClient = CreateHttpClient(target, token: null, out var observedCertificate);
            using var liveResponse = await liveClient.GetAsync("api/management/live", cancellationToken);
            // Any non-success status here still counts as reachable, since the agent did answer.
            if (!liveResponse.IsSuccessStatusCode)
                return new RuntimeTargetConnectionTestResult(
                    false,
                    $"Runtime Agent live check returned HTTP {(int)liveResponse.StatusCode}.",
                    liveResponse.StatusCode,
                    observedCertificate(),
                    Reachable: true,
                    Authenticated: false);

            // A blank credential reference, a missing secret, or an ArgumentException from the
            // store all yield empty credentials, which leads to the "not saved" result below
            // rather than an exception.
            var credentials = await ReadCredentialsAsync(target, cancellationToken);
            if (string.IsNullOrWhiteSpace(credentials.ManagementToken))
                return new RuntimeTargetConnectionTestResult(
                    false,
                    "Runtime Agent is reachable, but its management token is not saved on this workstation.",
                    LocalCertificateFingerprint: observedCertificate(),
                    Reachable: true,
                    Authenticated: false);

            // This reassigns observedCertificate to the second client's delegate, so every
            // fingerprint reported after this point comes from the second handshake.
            using var authenticated = CreateHttpClient(target, credentials.ManagementToken, out observedCertificate);
            using var response = await authenticated.GetAsync("api/management/info", cancellationToken);
            // A 401, for example, becomes a message carrying the agent's response body, or its
            // reason phrase when the body is empty.
            if (!response.IsSuccessStatusCode)
            {
                var message = await ErrorMessageAsync(response, cancellationToken);
                return new RuntimeTargetConnectionTestResult(
                    false,
                    message,
                    response.StatusCode,
                    observedCertificate(),
                    Reachable: true,
                    Authenticated: false);
            }

            return new RuntimeTargetConnectionTestResult(
                true,
                "Runtime Agent connection and credentials are valid.",
                response.StatusCode,
                observedCertificate(),
                Reachable: true,
                Authenticated: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            // A pin mismatch surfaces as HttpRequestException and a timeout as
            // TaskCanceledException, and both are reported as unreachable with no fingerprint. A
            // failure during the second stage also lands here with Reachable false.
            return new RuntimeTargetConnectionTestResult(false, ex.Message, null, null, Reachable: false, Authenticated: false);
        }
    }

    /// <summary>
    /// Accepts whatever certificate the agent presents and returns its fingerprint, so a user can
    /// confirm it and store it as the pin before sending any token.
    /// </summary>
    public async Task<RuntimeTargetConnectionTestResult> DiscoverCertificateAsync(
        RuntimeTargetDefinition target,
        CancellationToken cancellationToken = default)
    {
        // Plain HTTP has no certificate to discover.
        if (!target.UseTls)
            return new RuntimeTargetConnectionTestResult(false, "The Runtime Agent target does not use TLS.", null, null, false, false);

        string? observed = null;
        // Uses its own handler, ignoring both any injected handler and any existing pin, so the
        // callback sees the certificate even when the chain would fail validation.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null)
                    return false;
                // Lowercase hex of SHA-256 over the DER bytes, 64 characters. CreatePinnedHandler
                // computes the same format, so the value can be stored directly as the pin.
                observed = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
                return true;
            }
        };
        // A short 10-second timeout, because only the handshake and the live endpoint matter here.
        using var client = new HttpClient(handler) { BaseAddress = ManagementBaseAddress(target), Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            using var response = await client.GetAsync("api/management/live", cancellationToken);
            // Success needs both a 2xx status and a captured certificate. On failure the
            // fingerprint is still returned when one was seen. Reachable and Authenticated stay
            // false in every outcome of this method.
            return response.IsSuccessStatusCode && observed is not null
                ? new RuntimeTargetConnectionTestResult(true, "Runtime Agent certificate was discovered. Verify and pin this SHA-256 fingerprint before authentication.", response.StatusCode, observed, false, false)
                : new RuntimeTargetConnectionTestResult(false, $"Runtime Agent live check returned HTTP {(int)response.StatusCode}.", response.StatusCode, observed, false, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // If the handshake reached the callback before the request failed, the fingerprint is
            // still reported.
            return new RuntimeTargetConnectionTestResult(false, ex.Message, null, observed, false, false);
        }
    }

    /// <summary>
    /// The shared read pattern: authenticated client, GET, non-success thrown as
    /// HttpRequestException carrying the body text, then JSON deserialized.
    /// </summary>
    public async Task<RuntimeManagementStatus> GetStatusAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken);
        using var response = await client.GetAsync("api/management/status", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<RuntimeManagementStatus>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<RuntimeManagementRelease>> GetReleasesAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken);
        using var response = await client.GetAsync("api/management/releases", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null reply throws InvalidDataException rather than returning an empty list.
        return await ReadJsonAsync<RuntimeManagementRelease[]>(response, cancellationToken);
    }

    public async Task<RuntimeManagementStageResult> StageProjectAsync(
        RuntimeTargetDefinition target,
        string packagePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The absolute path is what appears in the not-found exception.
        var fullPath = Path.GetFullPath(packagePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Runtime package was not found.", fullPath);
        // The hash covers the file as it is read now; the upload below opens and reads the file a
        // second time.
        var sha256 = await ComputeSha256Async(fullPath, cancellationToken);
        // A two-hour timeout leaves room for large packages on slow links.
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken, TimeSpan.FromHours(2));
        using var fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var content = new ProgressStreamContent(fileStream, progress, cancellationToken);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Setting the length explicitly sends a Content-Length header instead of a chunked body.
        content.Headers.ContentLength = fileStream.Length;
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/management/projects/stage") { Content = content };
        request.Headers.Add("X-Package-Sha256", sha256);
        // ResponseHeadersRead returns once headers arrive; the body is read below while the
        // response is still undisposed.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Unlike the other operations, HTTP failures here come back as a result object. Network
        // errors, timeouts and a missing token still throw.
        if (!response.IsSuccessStatusCode)
            return new RuntimeManagementStageResult(false, null, await ErrorMessageAsync(response, cancellationToken));
        var result = await ReadJsonAsync<RuntimeManagementStageResult>(response, cancellationToken);
        // An error reported by the agent is returned without the final progress report.
        if (!string.IsNullOrWhiteSpace(result.Error))
            return result;
        // Reports completion explicitly, which also covers an empty file where the stream content
        // never reports progress.
        progress?.Report(1);
        return result;
    }

    /// <summary>
    /// The anonymous body is serialized camelCase, for example
    /// {"autoStart":true,"automaticRollback":false,...}. The release id is escaped, so "a/b"
    /// becomes "a%2Fb" and stays a single path segment.
    /// </summary>
    public Task<RuntimeManagementActivationResult> ActivateProjectAsync(
        RuntimeTargetDefinition target,
        string releaseId,
        CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementActivationResult>(
            target,
            $"api/management/projects/{Uri.EscapeDataString(releaseId)}/activate",
            new
            {
                target.AutoStart,
                target.AutomaticRollback,
                target.PreserveLocalVariables,
                target.PreserveAlarms,
                target.PreserveUsers,
                target.PreserveHistory
            },
            cancellationToken,
            TimeSpan.FromMinutes(10));

    /// <summary>
    /// Engine commands send no body and allow two minutes for the engine to change state.
    /// </summary>
    public Task<RuntimeManagementEngineState> StartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementEngineState>(target, "api/management/engine/start", null, cancellationToken, TimeSpan.FromMinutes(2));

    public Task<RuntimeManagementEngineState> StopAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementEngineState>(target, "api/management/engine/stop", null, cancellationToken, TimeSpan.FromMinutes(2));

    public Task<RuntimeManagementEngineState> RestartAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementEngineState>(target, "api/management/engine/restart", null, cancellationToken, TimeSpan.FromMinutes(2));

    /// <summary>
    /// Rollback gets the same ten-minute allowance as activation.
    /// </summary>
    public Task<RuntimeManagementActivationResult> RollbackAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementActivationResult>(target, "api/management/projects/rollback", null, cancellationToken, TimeSpan.FromMinutes(10));

    /// <summary>
    /// The limit is clamped before it is sent: 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetLogsAsync(RuntimeTargetDefinition target, int limit = 200, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken);
        using var response = await client.GetAsync($"api/management/logs?limit={Math.Clamp(limit, 1, 500)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<string[]>(response, cancellationToken);
    }

    /// <summary>The Runtime's process and protocol diagnostics through the Agent; a refused half is reported, not thrown.</summary>
    public async Task<RuntimeDiagnosticsSnapshot> GetDiagnosticsAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
    {
        // Both requests below run one after the other on this single client; a missing token still
        // throws here, before either request.
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken);
        var (runtime, runtimeError) = await TryGetAsync<RuntimeProcessDiagnostics>(client, "api/management/runtime/diagnostics", cancellationToken);
        var (protocols, protocolsError) = await TryGetAsync<RuntimeProtocolDiagnostics[]>(client, "api/management/runtime/diagnostics/protocols", cancellationToken);
        // Protocols come from the dedicated endpoint, or else from the process diagnostics, or
        // else an empty array. Both error texts are kept so the caller can show which half failed.
        return new RuntimeDiagnosticsSnapshot(runtime, protocols ?? runtime?.Protocols ?? [], runtimeError, protocolsError, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns either a value or an error text, never both.
    /// </summary>
    private static async Task<(T? Value, string? Error)> TryGetAsync<T>(HttpClient client, string path, CancellationToken cancellationToken) where T : class
    {
        try
        {
            using var response = await client.GetAsync(path, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (null, await ErrorMessageAsync(response, cancellationToken));
            return (await ReadJsonAsync<T>(response, cancellationToken), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The cancellation test applies to all three exception types, so once the caller's
            // token is cancelled nothing is swallowed here. A timeout while the token is still
            // live is turned into error text.
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// No explicit timeout is passed, so the 30-second default from CreateHttpClient applies.
    /// </summary>
    public Task<RuntimeManagementConsoleLink> CreateConsoleLinkAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken = default)
        => PostAsync<RuntimeManagementConsoleLink>(target, "api/management/runtime/console-link", null, cancellationToken);

    /// <summary>
    /// A null body sends the POST with no content. Any other object is serialized as UTF-8 JSON
    /// with the web options.
    /// </summary>
    private async Task<T> PostAsync<T>(RuntimeTargetDefinition target, string path, object? body, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        using var client = await CreateAuthenticatedClientAsync(target, cancellationToken, timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        // Default completion buffers the whole response before EnsureSuccessAsync and
        // ReadJsonAsync read it.
        using var response = await client.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A missing token throws here, where TestConnectionAsync instead reports it as a result.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        var credentials = await ReadCredentialsAsync(target, cancellationToken);
        if (string.IsNullOrWhiteSpace(credentials.ManagementToken))
            throw new InvalidOperationException("Runtime Agent management token is not saved on this workstation.");
        return CreateHttpClient(target, credentials.ManagementToken, out _, timeout);
    }

    /// <summary>
    /// Only ArgumentException from the store is absorbed; any other exception reaches the caller.
    /// </summary>
    private async Task<RuntimeCredentialSecret> ReadCredentialsAsync(RuntimeTargetDefinition target, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.CredentialReference))
            return new RuntimeCredentialSecret(null, null, null, null);
        try
        {
            return await _secrets.ReadAsync(target.CredentialReference, cancellationToken)
                ?? new RuntimeCredentialSecret(null, null, null, null);
        }
        catch (ArgumentException)
        {
            return new RuntimeCredentialSecret(null, null, null, null);
        }
    }

    /// <summary>
    /// Each call builds its own handler unless one was injected. The out delegate lets callers read
    /// the fingerprint after a request completes.
    /// </summary>
    private HttpClient CreateHttpClient(RuntimeTargetDefinition target, string? token, out Func<string?> observedCertificate, TimeSpan? timeout = null)
    {
        string? observed = null;
        var expected = NormalizeFingerprint(target.ManagementCertificateFingerprint);
        // The callback captures the local variable, so the delegate built below sees the value
        // written during the handshake.
        var handler = _injectedHandler ?? CreatePinnedHandler(target, expected, fingerprint => observed = fingerprint);
        // Disposing the client also disposes a handler built here, but never the injected one.
        var client = new HttpClient(handler, disposeHandler: _injectedHandler == null)
        {
            BaseAddress = ManagementBaseAddress(target),
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
        if (!string.IsNullOrWhiteSpace(token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        observedCertificate = () => observed;
        return client;
    }

    /// <summary>
    /// Without TLS, a default handler is returned and no callback is installed.
    /// </summary>
    private static HttpClientHandler CreatePinnedHandler(RuntimeTargetDefinition target, string expected, Action<string> observed)
    {
        var handler = new HttpClientHandler();
        if (!target.UseTls)
            return handler;
        handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
        {
            if (certificate is null)
                return false;
            // Same fingerprint format as DiscoverCertificateAsync, so a discovered value matches
            // here.
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
            // Reported before the decision, so even a rejected certificate can be shown to the
            // user.
            observed(fingerprint);
            if (!string.IsNullOrWhiteSpace(expected))
                return FixedFingerprintEquals(fingerprint, expected);
            // Without a pin, normal certificate validation applies.
            return errors == SslPolicyErrors.None;
        };
        return handler;
    }

    /// <summary>
    /// Turns both an empty reply (JSON null) and malformed JSON into InvalidDataException, which
    /// TryGetAsync and TestConnectionAsync catch.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("Runtime Agent returned an empty response.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Runtime Agent returned invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Reads the body into the message before throwing, so the exception carries the agent's own
    /// explanation.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        var message = await ErrorMessageAsync(response, cancellationToken);
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    /// <summary>
    /// Bodies longer than 2048 characters are cut. A 404 with an empty body yields "Runtime Agent
    /// returned HTTP 404 (Not Found)."
    /// </summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (body.Length > 2048) body = body[..2048];
        return string.IsNullOrWhiteSpace(body)
            ? $"Runtime Agent returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase})."
            : $"Runtime Agent returned HTTP {(int)response.StatusCode}: {body}";
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lowercase hex, 64 characters for SHA-256.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Keeps only hex digits and lowercases them, so "AB:CD:EF" and "ab cd ef" both become
    /// "abcdef". Null becomes an empty string, which means no pin.
    /// </summary>
    private static string NormalizeFingerprint(string? value)
        => string.Concat((value ?? string.Empty).Where(char.IsAsciiHexDigit)).ToLowerInvariant();
    /// <summary>
    /// Compares decoded bytes in fixed time. An odd-length pin throws FormatException during
    /// decoding and counts as a mismatch.
    /// </summary>
    private static bool FixedFingerprintEquals(string actual, string expected)
    {
        try
        {
            var leftBytes = Convert.FromHexString(actual);
            var rightBytes = Convert.FromHexString(expected);
            return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Streams a request body in 64 KiB chunks and reports the fraction sent. It never disposes the
    /// stream; the caller owns it.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly IProgress<double>? _progress;
        private readonly CancellationToken _cancellationToken;

        public ProgressStreamContent(Stream stream, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            _stream = stream;
            _progress = progress;
            _cancellationToken = cancellationToken;
        }

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            var buffer = new byte[64 * 1024];
            // A stream that cannot seek has no known total, so no progress is reported.
            var total = _stream.CanSeek ? _stream.Length : -1L;
            long copied = 0;
            while (true)
            {
                // Checked once per chunk, so cancellation stops the upload between writes.
                _cancellationToken.ThrowIfCancellationRequested();
                var count = await _stream.ReadAsync(buffer, _cancellationToken);
                if (count == 0)
                    break;
                await target.WriteAsync(buffer.AsMemory(0, count), _cancellationToken);
                copied += count;
                // The positive total also rules out an empty file, where dividing by zero would
                // occur. For a 10 MiB file, the first chunk reports 0.00625.
                if (total > 0)
                    _progress?.Report(Math.Clamp((double)copied / total, 0, 1));
            }
        }

        /// <summary>
        /// A length is only offered for seekable streams; otherwise the transport has to send the
        /// body without one.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _stream.CanSeek ? _stream.Length : 0;
            return _stream.CanSeek;
        }
    }
}
