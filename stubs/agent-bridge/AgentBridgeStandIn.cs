// Stand-in for the DrareTor Studio's local agent bridge (LocalAgentBridge with its McpAdapter and
// AgentBridgeDiscovery record), which lives in the WPF Studio and cannot run on Linux. It serves the
// same loopback routes (POST /bridge/session, POST /mcp) for one project folder, publishes
// bridge.<instanceId>.json and integration.json in the discovery folder, and answers MCP from the
// real AgentToolCatalog. Of the tools, only GetProjectSummary is served (from the folder's
// .draretor/agent-context.json); every other tool reports that the stand-in does not run it.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrareTor.Agent.Contracts;

namespace DrareTor.Stubs.AgentBridge;

public sealed class AgentBridgeStandIn : IDisposable
{
    // The Studio writes indented JSON (AgentJson.Options); so does the stand-in.
    private static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _sessions = new(StringComparer.Ordinal); // token -> workspace root
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private readonly IReadOnlyList<ProjectAgentTool> _tools = AgentToolCatalog.Build();

    public AgentBridgeStandIn(string discoveryDirectory, string workspaceRoot)
    {
        DiscoveryDirectory = discoveryDirectory;
        WorkspaceRoot = AgentWorkspacePath.Canonicalize(workspaceRoot) ?? workspaceRoot;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = $"http://127.0.0.1:{port}/";
    }

    public string DiscoveryDirectory { get; }
    public string WorkspaceRoot { get; }
    public string Endpoint { get; }
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>Listens, then publishes the discovery record and enables the integration.</summary>
    public void Start()
    {
        _listener.Prefixes.Add(Endpoint);
        _listener.Start();
        _ = Task.Run(ServeAsync);

        var context = AgentProjectWorkspace.Read(WorkspaceRoot);
        Directory.CreateDirectory(DiscoveryDirectory);
        File.WriteAllText(Path.Combine(DiscoveryDirectory, $"bridge.{InstanceId}.json"), JsonSerializer.Serialize(new
        {
            instanceId = InstanceId,
            processId = Environment.ProcessId,
            endpoint = Endpoint,
            secret = _secret,
            projectId = context?.ProjectId ?? string.Empty,
            projectPath = context?.ProjectFilePath ?? string.Empty,
            contextToken = Guid.NewGuid().ToString("N"),
            startedAtUtc = DateTimeOffset.UtcNow,
            workspaceRoot = WorkspaceRoot
        }, Indented));
        File.WriteAllText(Path.Combine(DiscoveryDirectory, "integration.json"), """{ "enabled": true }""");
    }

    /// <summary>Forgets every session, as a Studio restart does.</summary>
    public void EndAllSessions()
    {
        lock (_sessions) _sessions.Clear();
    }

    public void Dispose()
    {
        File.Delete(Path.Combine(DiscoveryDirectory, $"bridge.{InstanceId}.json"));
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var (status, answer) = (context.Request.HttpMethod, context.Request.Url?.AbsolutePath) switch
            {
                ("POST", "/bridge/session") => OpenSession(body),
                ("POST", "/mcp") => Mcp(body, context.Request.Headers["Authorization"]),
                _ => (404, new JsonObject { ["error"] = "not_found" })
            };
            context.Response.StatusCode = status;
            if (answer is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Indented));
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            context.Response.Close();
        }
    }

    private (int, JsonObject?) OpenSession(string body)
    {
        var request = JsonNode.Parse(body);
        if ((string?)request?["secret"] != _secret)
            return (403, new JsonObject { ["error"] = "invalid_secret" });

        var requested = (string?)request["workspaceRoot"];
        if (!string.IsNullOrWhiteSpace(requested) && !AgentWorkspacePath.AreSame(WorkspaceRoot, requested))
        {
            return (409, new JsonObject
            {
                ["error"] = "workspace_mismatch",
                ["message"] = "This Studio has a different project folder open.",
                ["requestedWorkspaceRoot"] = AgentWorkspacePath.Canonicalize(requested),
                ["currentWorkspaceRoot"] = WorkspaceRoot
            });
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_sessions) _sessions[token] = requested ?? string.Empty;
        return (200, new JsonObject
        {
            ["sessionId"] = Guid.NewGuid().ToString("N"),
            ["token"] = token,
            ["projectId"] = AgentProjectWorkspace.Read(WorkspaceRoot)?.ProjectId ?? string.Empty,
            ["workspaceRoot"] = WorkspaceRoot,
            ["protocolVersion"] = AgentProtocol.Version,
            ["toolCount"] = _tools.Count
        });
    }

    private (int, JsonObject?) Mcp(string body, string? authorization)
    {
        var token = authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? authorization[7..].Trim() : null;
        string? sessionWorkspace;
        lock (_sessions)
        {
            if (token is null || !_sessions.TryGetValue(token, out sessionWorkspace))
                return (401, new JsonObject { ["error"] = "unknown_session" });
        }

        var request = JsonNode.Parse(body)!.AsObject();
        var id = request["id"]?.DeepClone();
        var method = (string?)request["method"];
        JsonNode? result = method switch
        {
            "initialize" => new JsonObject
            {
                ["protocolVersion"] = AgentProtocol.Version,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = "DrareTor",
                    ["version"] = "stand-in",
                    ["contract"] = new JsonObject
                    {
                        ["toolCount"] = AgentContractIdentity.Current.ToolCount,
                        ["fingerprint"] = AgentContractIdentity.Current.Fingerprint
                    }
                }
            },
            "ping" => new JsonObject(),
            "tools/list" => new JsonObject
            {
                ["tools"] = new JsonArray(_tools.Select(tool => (JsonNode)new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["inputSchema"] = JsonNode.Parse(tool.InputSchema.GetRawText())
                }).ToArray())
            },
            "tools/call" => CallTool((string?)request["params"]?["name"], sessionWorkspace),
            _ => null
        };

        if (result is not null)
            return (200, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
        if (method?.StartsWith("notifications/", StringComparison.Ordinal) == true)
            return (202, null);
        return (200, new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found: " + method }
        });
    }

    private JsonObject CallTool(string? name, string sessionWorkspace)
    {
        JsonObject payload;
        var success = name == "GetProjectSummary";
        if (success)
        {
            var context = AgentProjectWorkspace.Read(WorkspaceRoot);
            payload = new JsonObject
            {
                ["success"] = true,
                ["data"] = new JsonObject
                {
                    ["id"] = context?.ProjectId,
                    ["name"] = context?.DisplayName,
                    ["path"] = context?.ProjectFilePath,
                    ["currentProjectWorkspace"] = WorkspaceRoot,
                    ["sessionWorkspace"] = sessionWorkspace,
                    ["workspaceMatches"] = sessionWorkspace.Length == 0 || AgentWorkspacePath.AreSame(WorkspaceRoot, sessionWorkspace),
                    ["instanceId"] = InstanceId
                }
            };
        }
        else
        {
            payload = new JsonObject
            {
                ["success"] = false,
                ["error"] = $"The bridge stand-in does not run '{name}'; only GetProjectSummary."
            };
        }

        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = payload.ToJsonString() }),
            ["structuredContent"] = payload,
            ["isError"] = !success
        };
    }
}
