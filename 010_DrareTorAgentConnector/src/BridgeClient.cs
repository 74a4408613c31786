/*
 * Relays JSON-RPC messages from the connector to a running Studio over HTTP. OpenSessionAsync
 * reads the discovery records, checks the integration preferences, ranks the live records and
 * posts to bridge/session on each loopback endpoint until one returns a token. SendAsync keeps
 * that session in _session between calls and posts each message to mcp with the token as a bearer
 * header. A connection failure or a 401 drops the session and retries once with a fresh one; a 403
 * or any other status throws.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace DrareTor.Agent.Connector;

// Finds the Studio's loopback bridge through the discovery records, opens a
// session on it and posts MCP messages to it with the session token.
internal sealed class BridgeClient : IDisposable
{
    /// <summary>
    /// A Studio that starts the connector can set this so that its own instance is tried first.
    /// </summary>
    public const string InstanceVariable = "DRARETOR_AGENT_INSTANCE";

    private readonly DiscoveryReader _discovery;
    /// <summary>
    /// Both sent to the bridge when a session is opened and used to rank the candidates.
    /// </summary>
    private readonly string? _workspaceRoot;
    private readonly HttpClient _http;
    /// <summary>
    /// Null before the first send and after a failure; the next send opens a new session.
    /// </summary>
    private BridgeSession? _session;

    public BridgeClient(DiscoveryReader discovery, string? workspaceRoot, HttpClient? http = null)
    {
        _discovery = discovery;
        _workspaceRoot = workspaceRoot;
        // A tool call such as a build may run for minutes inside the Studio.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string ClientName { get; set; } = "DrareTor.Agent.Connector";

    // Relays one JSON-RPC message; null when the bridge accepted a notification.
    public async Task<string?> SendAsync(string message, CancellationToken cancellationToken)
    {
        // Two attempts: the first may use the cached session, and the second always uses a freshly
        // opened one; if both fail by network error or 401, the throw after the loop is reached.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Errors from OpenSessionAsync are not caught here and end the send at once.
            var session = _session ??= await OpenSessionAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(session.Endpoint, "mcp"))
            {
                Content = new StringContent(message, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

            HttpResponseMessage response;
            try
            {
                // Timeouts and cancellation surface as TaskCanceledException, which is not an
                // HttpRequestException, so they are not retried.
                response = await _http.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException)
            {
                // The Studio went away; it may have come back on another endpoint.
                _session = null;
                continue;
            }

            using (response)
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // The body is passed through as received.
                        return await response.Content.ReadAsStringAsync(cancellationToken);
                    case HttpStatusCode.Accepted or HttpStatusCode.NoContent:
                        // 202 or 204 means the bridge accepted a notification and has no reply to
                        // relay.
                        return null;
                    case HttpStatusCode.Unauthorized:
                        // unknown_session: the Studio ended the session or restarted; discover again.
                        _session = null;
                        continue;
                    case HttpStatusCode.Forbidden:
                        _session = null;
                        // A 403 is final: the session is dropped and no retry is made.
                        throw new BridgeUnavailableException("DrareTor Studio revoked external AI access.", refused: true);
                    default:
                        // The status code and body go into the message for the caller.
                        throw new BridgeUnavailableException(
                            $"The DrareTor Studio bridge answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(cancellationToken)}");
                }
            }
        }

        throw new BridgeUnavailableException("The DrareTor Studio bridge did not keep the session it opened; try again.");
    }

    private async Task<BridgeSession> OpenSessionAsync(CancellationToken cancellationToken)
    {
        // Only records that pass LooksAlive are candidates.
        var live = _discovery.Read().Where(record => record.LooksAlive()).ToArray();
        if (live.Length == 0)
        {
            throw new BridgeUnavailableException(
                $"No running DrareTor Studio bridge was found in {_discovery.DirectoryPath}. Start DrareTor Studio, open the project and allow external AI access.");
        }

        // The preferences are read from the same directory as the discovery records.
        var preferences = ConnectorPreferences.Read(_discovery.DirectoryPath);
        if (!preferences.Enabled)
        {
            throw new BridgeUnavailableException(
                $"External AI access is not enabled in DrareTor Studio (no enabled integration.json in {_discovery.DirectoryPath}). Enable it in the Studio's AI connection settings.");
        }
        if (preferences.AccessRevoked)
            throw new BridgeUnavailableException("External AI access was revoked in DrareTor Studio.", refused: true);

        // The instance that launched this client first, then the user's chosen
        // instance, then a Studio with this workspace open, newest first.
        var launchedBy = Environment.GetEnvironmentVariable(InstanceVariable);
        // Ordering descending on a boolean puts matches first; OrderBy is stable, so ties keep the
        // discovery order.
        var candidates = live
            .OrderByDescending(record => record.InstanceId == launchedBy)
            .ThenByDescending(record => record.InstanceId == preferences.PreferredInstanceId)
            .ThenByDescending(record => record.HasWorkspace(_workspaceRoot));

        string? refusal = null;
        foreach (var record in candidates)
        {
            // Records without a loopback endpoint are skipped and never receive the secret.
            if (!record.IsLoopback(out var endpoint))
                continue;

            HttpResponseMessage response;
            try
            {
                response = await _http.PostAsJsonAsync(
                    new Uri(endpoint!, "bridge/session"),
                    new { clientName = ClientName, secret = record.Secret, workspaceRoot = _workspaceRoot },
                    cancellationToken);
            }
            catch (HttpRequestException)
            {
                // An unreachable candidate is skipped and the next one is tried.
                continue;
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // Success needs both status 200 and a non-empty token string in the body.
                if (response.StatusCode == HttpStatusCode.OK
                    && ReadString(body, "token") is { Length: > 0 } token)
                {
                    return new BridgeSession(endpoint!, token, record.InstanceId);
                }

                // Only 409 and a 403 carrying access_revoked set a refusal; any other status keeps
                // the previous value, so the last recognized refusal wins.
                refusal = response.StatusCode switch
                {
                    HttpStatusCode.Conflict =>
                        $"DrareTor Studio has another project folder open ({ReadString(body, "currentWorkspaceRoot") ?? "none"}), not this workspace ({_workspaceRoot}). Open this project in the Studio and try again.",
                    HttpStatusCode.Forbidden when ReadString(body, "error") == "access_revoked" =>
                        "External AI access was revoked in DrareTor Studio.",
                    _ => refusal
                };
            }
        }

        // A recognized refusal is reported as refused; otherwise no candidate answered usefully.
        throw refusal is not null
            ? new BridgeUnavailableException(refusal, refused: true)
            : new BridgeUnavailableException($"No DrareTor Studio bridge listed in {_discovery.DirectoryPath} answered. Start DrareTor Studio, open the project and allow external AI access.");
    }

    /// <summary>
    /// Returns null for a body that is not JSON, not an object, or lacks a string value for the
    /// property.
    /// </summary>
    private static string? ReadString(string json, string property)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(property, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// This also disposes an HttpClient passed in by the caller.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// InstanceId records which Studio instance granted the session.
    /// </summary>
    private sealed record BridgeSession(Uri Endpoint, string Token, string InstanceId);
}
