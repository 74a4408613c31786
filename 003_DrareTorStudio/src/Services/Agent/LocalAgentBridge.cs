using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// The Studio's local bridge: the small surface Node relays external agents through, carrying MCP and
/// the bridge lifecycle/session endpoints. Never exposed off this machine.
/// </summary>
public sealed class LocalAgentBridge : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The serve loop hosts a connection in its own task while the accept loop lives on: an idle or
    /// silent keep-alive connection must not block accepting (nor, at the client's end, must a fresh
    /// per-call connection block a request dialled while an older connection still holds the mailbox).
    /// </summary>
    private const int IdleConnectionTimeoutMs = 20_000;

    private const int MaximumHeaderBytes = 32 * 1024;

    /// <summary>
    /// A single MCP request is far smaller than this; the cap is a denial-of-service backstop so a
    /// peer that declares an enormous <c>Content-Length</c> cannot make the Studio allocate against a
    /// number it sent but never pays for.
    /// </summary>
    private const int MaximumBodyBytes = 16 * 1024 * 1024;

    /// <summary>
    /// <c>http.sys</c> (via <see cref="HttpListener"/>) cannot take a UNC path as a prefix at all:
    /// registration fails synchronously with error 50 when the process is left to its default
    /// manifest. A launcher on an UNC share (WSL's <c>\\wsl.localhost\Ubuntu\mnt\d\dev</c>, unmapped
    /// <c>\\server\share</c> roots) therefore falls back to an ordinary <see cref="TcpListener"/> host,
    /// serving the exact same request pipeline. That may legitimately work both ways round: where
    /// registration succeeds but the OS refuses to accept the first request (no URL ACL at the
    /// default process integrity level, for one) the socket host is the fallback too.
    /// </summary>
    private readonly AgentBridgeOptions _options;
    private readonly McpAdapter _adapter;

    private HttpListener _httpListener;

    private TcpListener _socketListener;

    private bool _started;

    private bool _disposed;

    private readonly object _sessionGate = new();

    public LocalAgentBridge(AgentBridgeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Tools);
        ArgumentNullException.ThrowIfNull(options.Sessions);
        ArgumentNullException.ThrowIfNull(options.currentProjectId);
        _options = options;
        _adapter = new McpAdapter(options.Tools);
        // The port is fixed at construction so Endpoint is the same whichever host Start ends up
        // using.
        Port = options.Port == 0 ? FindFreeLoopbackPort() : options.Port;
        Endpoint = $"http://127.0.0.1:{Port}/";
    }

    public int Port { get; }

    public string Endpoint { get; }

    /// <summary>
    /// Starts the transport host on a dedicated background thread, never blocking the caller — the
    /// WPF UI thread must not wait on socket setup. The request pipeline is identical however the
    /// bytes arrive: an UNC launcher lands on a plain loopback socket host because <c>http.sys</c>
    /// refuses that prefix outright (see the class remark).
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            throw new InvalidOperationException($"The bridge is already started on {Endpoint}.");
        }

        HttpListener listener = null;
        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Endpoint);
            listener.Start();
            _httpListener = listener;
            // Set only after listener.Start succeeded, so a failed http.sys attempt leaves the
            // flag for StartSocketHost to set.
            _started = true;
            StartBackgroundThread("DrareTor agent bridge (http.sys)", ServeHttpSysRequests);
        }
        catch (Exception exception) when (
            exception is HttpListenerException or PlatformNotSupportedException or NotSupportedException or UnauthorizedAccessException)
        {
            // The listener may still be null if its constructor threw; CloseQuietly tolerates
            // that.
            CloseQuietly(listener);
            StartSocketHost(exception);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag before stopping the listeners lets the accept loops, woken by the
        // exception that Stop causes, see disposal and exit.
        _disposed = true;
        _started = false;

        HttpListener listener = _httpListener;
        _httpListener = null;
        if (listener is not null)
        {
            try
            {
                listener.Stop();
            }
            catch (Exception exception) when (exception is ObjectDisposedException or HttpListenerException)
            {
            }

            CloseQuietly(listener);
        }

        TcpListener fallback = _socketListener;
        _socketListener = null;
        if (fallback is not null)
        {
            try
            {
                fallback.Stop();
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>
    /// Disposal is entirely synchronous; the returned task is already complete.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Falls back to the ordinary loopback socket host: binds it first, so an exclusion here (the
    /// port is somebody's <i>second</i> grant failure) surfaces as the real cause rather than the
    /// refusal it was chasing; on success the serve loop then runs unobserved like the primary.
    /// </summary>
    private void StartSocketHost(Exception primaryFailure)
    {
        TcpListener listener = new(IPAddress.Loopback, Port);
        try
        {
            listener.Start(32);
        }
        catch (SocketException)
        {
            // Rethrows the http.sys failure with its original stack, discarding the socket error,
            // so the caller sees why the primary host failed rather than why the fallback did.
            ExceptionDispatchInfo.Capture(primaryFailure).Throw();
            // Never reached at runtime, but the compiler cannot tell that Throw does not return;
            // without it the catch would fall through to keeping a listener that never started.
            throw;
        }

        _socketListener = listener;
        _started = true;
        StartBackgroundThread("DrareTor agent bridge (socket)", ServeSocketRequests);
    }

    /// <summary>
    /// Fire-and-forget thread for the accept loops. An unobserved faulting task tears the bridge
    /// down silently on transports that swallow the exception; a plain thread just ends and
    /// <see cref="RouteRequest"/> has already soaked up per-request *and* teardown-time faults.
    /// </summary>
    private static void StartBackgroundThread(string name, Action body)
    {
        // A background thread does not keep the process alive once the foreground threads end.
        Thread thread = new(() => body())
        {
            IsBackground = true,
            Name = name
        };
        thread.Start();
    }

    private static int FindFreeLoopbackPort()
    {
        // Binding port 0 lets the OS choose a free loopback port; the probe releases it again
        // before returning.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    private static void CloseQuietly(HttpListener listener)
    {
        try
        {
            listener?.Close();
        }
        catch (Exception exception) when (exception is ObjectDisposedException or HttpListenerException)
        {
        }
    }

    /// <summary>The transport-independent request pipeline: both acceptors (<c>http.sys</c> and the
    /// loopback socket fallback) translate their framing into this and stay otherwise untouched.</summary>
    private BridgeResponse RouteRequest(BridgeRequest request)
    {
        try
        {
            // Both acceptors upper-case the method, while the path is matched case-sensitively.
            return (request.Method, request.Path) switch
            {
                ("POST", "/mcp") => HandleMcp(request),
                ("GET", "/mcp") => Json(405, new { error = "sse_not_supported" }),
                ("DELETE", "/mcp") => new BridgeResponse(204, null), // sessions carry no server state.
                ("POST", "/bridge/session") => HandleSessionOpen(request),
                ("GET", "/bridge/session") => HandleSessionList(request),
                ("GET", "/bridge/health") => HandleHealth(),
                var route when route.Path is "/mcp" or "/bridge/session" or "/bridge/health"
                    => Json(405, new { error = "method_not_allowed" }),
                _ => Json(404, new { error = "not_found" })
            };
        }
        catch (Exception exception)
        {
            // Every fault inside a handler becomes a 500 answer here, so neither the per-request
            // tasks nor the accept loops ever see it.
            return Json(500, new { error = "bridge_failure", message = exception.Message });
        }
    }

    private BridgeResponse HandleMcp(BridgeRequest request)
    {
        // Revocation is checked before the token, so a revoked bridge answers 403 even to an
        // otherwise valid session.
        if (Revoked)
        {
            return Json(403, new { error = "access_revoked" });
        }

        AgentSession session = Authenticate(ReadToken(request));
        if (session is null)
        {
            return Json(401, new { error = "unknown_session" });
        }

        session.RecordActivity();
        string answer = _adapter.Handle(request.Body, session.SessionId);
        // A null answer from the adapter is a notification: 202 with no body.
        return answer is null
            ? new BridgeResponse(202, null) // accepted notification: no envelope.
            : new BridgeResponse(200, answer);
    }

    /// <summary>Opening a session is unauthenticated — having the wire secret is the entry ticket.</summary>
    private BridgeResponse HandleSessionOpen(BridgeRequest request)
    {
        if (Revoked)
        {
            return Json(403, new { error = "access_revoked" });
        }

        string clientName = null;
        string secret = null;
        string workspaceRoot = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(request.Body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                clientName = ReadString(document.RootElement, "clientName");
                secret = ReadString(document.RootElement, "secret");
                workspaceRoot = ReadString(document.RootElement, "workspaceRoot");
            }
        }
        catch (JsonException)
        {
            return Json(400, new { error = "invalid_request" });
        }

        // An empty or whitespace configured secret refuses every opening, and a request with no
        // secret (null) never equals a real one; the comparison is ordinal, so case matters.
        if (string.IsNullOrWhiteSpace(_options.Secret)
            || !string.Equals(secret, _options.Secret, StringComparison.Ordinal))
        {
            return Json(403, new { error = "invalid_secret" });
        }

        // The workspace gate: an agent that names a different project folder is refused with a
        // distinct, *retryable* code rather than silently wired to the wrong Studio window (N-2).
        // Older agents send no root and keep the historical accept-anything behaviour.
        string currentRoot = _options.currentWorkspaceRoot?.Invoke();
        // The gate applies only when the agent names a root; a missing or blank root skips the
        // comparison entirely.
        if (!string.IsNullOrWhiteSpace(workspaceRoot)
            && !AgentWorkspacePath.AreSame(currentRoot, workspaceRoot))
        {
            return Json(
                409,
                new
                {
                    error = "workspace_mismatch",
                    message = "This Studio has a different project folder open.",
                    requestedWorkspaceRoot = AgentWorkspacePath.Canonicalize(workspaceRoot),
                    currentWorkspaceRoot = currentRoot
                });
        }

        // currentProjectId was null-checked in the constructor, so it is invoked directly; a null
        // result becomes an empty id.
        string projectId = _options.currentProjectId() ?? string.Empty;
        AgentSession session;
        // Requests run concurrently on pool threads; every access to Sessions goes through this
        // lock.
        lock (_sessionGate)
        {
            // The context token rides with the grant so a later re-grant (token rotation) keeps
            // writes working without the human doing anything (W-8), and the workspace root is
            // recorded for the writes' own target-binding (N-3).
            session = _options.Sessions.Open(
                clientName ?? string.Empty, "mcp", projectId, token: null,
                _options.currentContextToken?.Invoke(), workspaceRoot);
        }

        // The reply carries the Studio's current root, not the one the agent sent.
        return Json(
            200,
            new
            {
                sessionId = session.SessionId,
                token = session.Token,
                projectId = session.ProjectId,
                workspaceRoot = currentRoot,
                protocolVersion = "2024-11-05",
                toolCount = _options.Tools.Tools.Count
            });
    }

    private BridgeResponse HandleSessionList(BridgeRequest request)
    {
        AgentSession session = Authenticate(ReadToken(request));
        if (session is null)
        {
            return Json(401, new { error = "unknown_session" });
        }

        session.RecordActivity();
        IReadOnlyList<AgentSessionView> sessions;
        lock (_sessionGate)
        {
            sessions = _options.Sessions.Snapshot();
        }

        return Json(200, new { sessions });
    }

    private BridgeResponse HandleHealth()
    {
        return Json(
            200,
            new
            {
                status = "ok",
                processId = Environment.ProcessId,
                instanceId = _options.instanceId?.Invoke(),
                projectId = _options.currentProjectId() ?? string.Empty,
                workspaceRoot = _options.currentWorkspaceRoot?.Invoke(),
                toolCount = _options.Tools.Tools.Count
            });
    }

    private static string ReadToken(BridgeRequest request)
    {
        // A Bearer Authorization header takes precedence; X-DrareTor-Token is consulted only when
        // it is absent or not Bearer.
        string auth = request.Header("Authorization");
        if (!string.IsNullOrWhiteSpace(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return auth["Bearer ".Length..].Trim();
        }

        string direct = request.Header("X-DrareTor-Token");
        // A blank token header counts as no token, so Authenticate receives null.
        return string.IsNullOrWhiteSpace(direct) ? null : direct.Trim();
    }

    private AgentSession Authenticate(string token)
    {
        lock (_sessionGate)
        {
            return _options.Sessions.Authenticate(token);
        }
    }

    /// <summary>The wire secret has been rotated — every transport behaves exactly as if the bridge were gone.</summary>
    private bool Revoked => _options.accessRevoked?.Invoke() == true;

    private static string ReadString(JsonElement element, string property)
    {
        return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static BridgeResponse Json(int statusCode, object payload)
    {
        return new BridgeResponse(statusCode, JsonSerializer.Serialize(payload, AgentJson.Options));
    }

    /// <summary>
    /// Consumes <paramref name="listener"/> until <see cref="Dispose"/> tears it down; any single
    /// connection's failure is contained in that connection. Runs on its own thread: a synchronous
    /// accept loop parked in the default task scheduler would occupy a thread-pool worker for the
    /// lifetime of the bridge.
    /// </summary>
    private void ServeHttpSysRequests()
    {
        while (!_disposed)
        {
            // The field is re-read on each pass; Dispose nulls it, which ends the loop.
            HttpListener listener = _httpListener;
            if (listener is null)
            {
                break;
            }

            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            // Each context is served on the thread pool, so a slow request never holds up
            // GetContext for the next one.
            _ = Task.Run(() => ServeHttpSysRequest(context));
        }
    }

    private void ServeHttpSysRequest(HttpListenerContext context)
    {
        try
        {
            HttpListenerRequest request = context.Request;
            using StreamReader reader = new(request.InputStream, Encoding.UTF8);
            BridgeResponse answer = RouteRequest(new BridgeRequest(
                (request.HttpMethod ?? "GET").ToUpperInvariant(),
                request.Url?.AbsolutePath ?? "/",
                reader.ReadToEnd(),
                header => request.Headers[header]));

            HttpListenerResponse response = context.Response;
            response.StatusCode = answer.StatusCode;
            if (answer.Body is null)
            {
                // A 204 goes out with no Content-Length at all; every other bodyless answer (such
                // as a 202) states 0 explicitly so a keep-alive client knows the response is
                // complete.
                if (answer.StatusCode != 204)
                {
                    response.ContentLength64 = 0;
                }
                return;
            }

            byte[] body = Encoding.UTF8.GetBytes(answer.Body);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
        catch (Exception exception) when (exception is IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // A client that drops mid-exchange must not take the listener down.
        }
        finally
        {
            try
            {
                // Runs on every path, including the early return for bodyless answers, so the
                // client always gets the response completed.
                context.Response.Close();
            }
            catch (Exception exception) when (exception is ObjectDisposedException or HttpListenerException or IOException)
            {
            }
        }
    }

    /// <summary>Loopback socket twin of <see cref="ServeHttpSysRequests"/>.</summary>
    private void ServeSocketRequests()
    {
        while (!_disposed)
        {
            TcpListener listener = _socketListener;
            if (listener is null)
            {
                break;
            }

            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            // Each connection gets its own task, so a kept-alive connection waiting on its idle
            // timeout does not block accepting new ones.
            _ = Task.Run(() => ServeSocketConnection(client));
        }
    }

    /// <summary>
    /// Serves one connection — possibly many requests when the peer keeps it alive — and times it
    /// out when it goes silent, so an idle or abandoned connection can never wedge the listener.
    /// </summary>
    private void ServeSocketConnection(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using NetworkStream stream = client.GetStream();
                // After 20 seconds of silence a read or write throws IOException, which the catch
                // below turns into closing this connection; other connections and the accept loop
                // carry on.
                stream.ReadTimeout = IdleConnectionTimeoutMs;
                stream.WriteTimeout = IdleConnectionTimeoutMs;

                while (!_disposed)
                {
                    BridgeRequest request = TryReadSocketRequest(stream);
                    if (request is null)
                    {
                        return; // clean close, malformed framing, or idle timeout.
                    }

                    // HTTP/1.1 connections persist by default, so only an explicit "Connection:
                    // close" ends the loop after this response.
                    bool keepAlive = !string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase);
                    WriteSocketResponse(stream, RouteRequest(request), keepAlive);
                    if (!keepAlive)
                    {
                        return;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or InvalidOperationException or NotSupportedException)
            {
                // A client that drops mid-exchange must not take the listener down.
            }
        }
    }

    /// <summary>Reads one HTTP/1.1 request off the stream; null on EOF, idle timeout or bad framing.</summary>
    private static BridgeRequest TryReadSocketRequest(NetworkStream stream)
    {
        List<byte> head = new(capacity: 512);
        while (true)
        {
            // Reading one byte at a time stops exactly at the blank line ending the head, so the
            // body bytes stay in the stream for the Content-Length read below and are never
            // over-consumed into a buffer.
            int next = stream.ReadByte();
            if (next < 0)
            {
                return null; // orderly close.
            }

            head.Add((byte)next);
            // A head larger than 32 KiB without a terminating blank line drops the connection
            // without an answer.
            if (head.Count > MaximumHeaderBytes)
            {
                return null;
            }

            if (head.Count >= 4
                && head[^1] == (byte)'\n' && head[^2] == (byte)'\r'
                && head[^3] == (byte)'\n' && head[^4] == (byte)'\r')
            {
                break;
            }
        }

        // Splits the head into lines, e.g. "POST /mcp HTTP/1.1", then one "Name: value" per line;
        // the terminating blank lines are removed.
        string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        string[] requestLine = lines[0].Split(' ');
        // The request line must have method, target and version, e.g. ["POST", "/mcp",
        // "HTTP/1.1"].
        if (requestLine.Length < 3)
        {
            return null;
        }

        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                // A repeated header keeps its last value; a line whose colon is first is ignored.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        string target = requestLine[1];
        int query = target.IndexOf('?');
        // The query string is dropped before routing: "/mcp?x=1" routes as "/mcp".
        string path = query < 0 ? target : target[..query];

        string body = string.Empty;
        // A missing, unparsable, zero or negative Content-Length yields an empty body; chunked
        // transfer is not read, so such a body would be taken as the next request's head.
        if (headers.TryGetValue("Content-Length", out string declared) && int.TryParse(declared, out int length) && length > 0)
        {
            // An oversized declared body is refused before any allocation, closing the connection
            // without an answer.
            if (length > MaximumBodyBytes)
            {
                return null;
            }

            byte[] payload = new byte[length];
            int filled = 0;
            while (filled < length)
            {
                // Read may return fewer bytes than asked, so the loop keeps filling until the
                // declared length; zero means the peer closed mid-body and the request is dropped.
                int read = stream.Read(payload, filled, length - filled);
                if (read <= 0)
                {
                    return null;
                }

                filled += read;
            }

            body = Encoding.UTF8.GetString(payload);
        }

        return new BridgeRequest(
            requestLine[0].ToUpperInvariant(),
            path,
            body,
            name => headers.TryGetValue(name, out string value) ? value : null);
    }

    private static void WriteSocketResponse(NetworkStream stream, BridgeResponse answer, bool keepAlive)
    {
        byte[] body = answer.Body is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(answer.Body);

        StringBuilder head = new StringBuilder()
            .Append("HTTP/1.1 ").Append(answer.StatusCode).Append(' ').Append(ReasonPhrase(answer.StatusCode)).Append("\r\n")
            .Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n");
        if (answer.Body is not null)
        {
            head.Append("Content-Type: application/json; charset=utf-8\r\n")
                .Append("Content-Length: ").Append(body.Length).Append("\r\n");
        }
        else if (answer.StatusCode != 204)
        {
            head.Append("Content-Length: 0\r\n");
        }

        head.Append("\r\n");

        // The status line and headers are built from ASCII text only, so ASCII encoding is exact
        // here.
        byte[] framing = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(framing, 0, framing.Length);
        if (body.Length > 0)
        {
            stream.Write(body, 0, body.Length);
        }

        stream.Flush();
    }

    private static string ReasonPhrase(int statusCode)
    {
        return statusCode switch
        {
            200 => "OK",
            202 => "Accepted",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            500 => "Internal Server Error",
            _ => "Status"
        };
    }

    private sealed record BridgeRequest(string Method, string Path, string Body, Func<string, string> Header);

    private sealed record BridgeResponse(int StatusCode, string Body);
}
