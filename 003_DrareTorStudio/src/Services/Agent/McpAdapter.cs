using System.Text.Json;
using System.Text.Json.Nodes;
using DrareTor.Agent.Contracts;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Model Context Protocol dispatch over the in-process tool catalog.
///
/// This adapter layers the MCP JSON-RPC convention - <c>initialize</c>,
/// <c>tools/list</c> and <c>tools/call</c> - on top of the same tool
/// service the in-app agent uses, so the in-app agent and an external MCP
/// client drive one catalog through one code path.
///
/// It is transport-agnostic: feed it a request body and a resolved session,
/// get back the JSON-RPC response body. Publishing it on an endpoint is a
/// composition-root concern and is deliberately absent here.
/// </summary>
public sealed class McpAdapter
{
    /// <summary>The MCP protocol revision this adapter speaks.</summary>
    public const string ProtocolVersion = "2024-11-05";

    /// <summary>JSON-RPC 2.0 standard error codes.</summary>
    private const int ParseErrorCode = -32700, InvalidRequestCode = -32600, MethodNotFoundCode = -32601, InvalidParamsCode = -32602;

    /// <summary>Returned for a tool call whose arguments were omitted entirely.</summary>
    private static readonly JsonElement EmptyArguments = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>The studio's own version, reported to an external MCP client.</summary>
    private static readonly string ServerVersion = typeof(McpAdapter).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    private readonly IProjectAgentToolService _tools;

    /// <summary>Binds the adapter to the service whose <see cref="IProjectAgentToolService.Tools"/> is the catalog.</summary>
    public McpAdapter(IProjectAgentToolService tools)
    {
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
    }

    /// <summary>
    /// Handles one JSON-RPC request body.
    /// </summary>
    /// <param name="requestBody">The raw request JSON.</param>
    /// <param name="sessionId">
    /// The caller's already-resolved engineering session: authentication stays
    /// out here, but the bound session rides into every <c>tools/call</c>.
    /// </param>
    /// <returns>
    /// The JSON-RPC response body, or <c>null</c> for a notification, which an
    /// MCP client never awaits a reply to.
    /// </returns>
    public string? Handle(string? requestBody, string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(requestBody))
            return Error(null, ParseErrorCode, "Parse error: the request body is empty.");

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(requestBody);
        }
        catch (JsonException ex)
        {
            return Error(null, ParseErrorCode, "Parse error: " + ex.Message);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Error(null, InvalidRequestCode, "Invalid request: the body is not a JSON object.");

            JsonElement? id = root.TryGetProperty("id", out var idElement) ? idElement.Clone() : null;
            if (!root.TryGetProperty("method", out var methodElement) || methodElement.ValueKind != JsonValueKind.String)
                return Error(id, InvalidRequestCode, "Invalid request: 'method' is missing.");

            var method = methodElement.GetString()!;
            switch (method)
            {
                case "initialize":
                    return Result(id, Initialize());
                case "ping":
                    return Result(id, new JsonObject());
                case "tools/list":
                    return Result(id, ListTools());
                case "tools/call":
                    return CallTool(id, sessionId, root);
                default:
                    // Notifications (for example notifications/initialized)
                    // are acknowledged with no body, exactly as MCP expects.
                    return method.StartsWith("notifications/", StringComparison.Ordinal)
                        ? null
                        : Error(id, MethodNotFoundCode, "Method not found: " + method);
            }
        }
    }

    /// <summary>Builds the <c>initialize</c> result.</summary>
    private static JsonObject Initialize()
    {
        return new JsonObject
        {
            ["protocolVersion"] = ProtocolVersion,
            ["capabilities"] = new JsonObject
            {
                ["tools"] = new JsonObject { ["listChanged"] = false }
            },
            ["serverInfo"] = new JsonObject
            {
                ["name"] = "DrareTor",
                ["version"] = ServerVersion,
                // The agent contract identity.
                ["contract"] = new JsonObject
                {
                    ["toolCount"] = AgentContractIdentity.Current.ToolCount,
                    ["fingerprint"] = AgentContractIdentity.Current.Fingerprint
                }
            }
        };
    }

    /// <summary>Builds the <c>tools/list</c> result from the live catalog.</summary>
    private JsonObject ListTools()
    {
        var tools = new JsonArray();
        foreach (var tool in _tools.Tools)
        {
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["inputSchema"] = SchemaNode(tool.InputSchema)
            });
        }
        return new JsonObject { ["tools"] = tools };
    }

    /// <summary>Runs one <c>tools/call</c> through the catalog.</summary>
    private string CallTool(JsonElement? id, string? sessionId, JsonElement request)
    {
        // Read straight off the element, never a DTO, so the arguments are
        // handed unchanged to the tool service.
        var parameters = request.TryGetProperty("params", out var parameterElement)
            && parameterElement.ValueKind == JsonValueKind.Object
                ? parameterElement
                : default;
        var name = parameters.ValueKind == JsonValueKind.Object
                && parameters.TryGetProperty("name", out var nameElement)
                && nameElement.ValueKind == JsonValueKind.String
            ? nameElement.GetString()
            : null;
        if (string.IsNullOrEmpty(name))
            return Error(id, InvalidParamsCode, "Invalid params: 'name' is required.");

        // Unknown-tool routing errors live at the JSON-RPC layer (a client
        // mistake) - everything past this is the tool's own outcome.
        if (ProjectAgentToolCatalog.Find(_tools.Tools, name) is null)
            return Error(id, InvalidParamsCode, $"Unknown tool '{name}'.");

        var arguments = parameters.ValueKind == JsonValueKind.Object
                && parameters.TryGetProperty("arguments", out var argumentsElement)
                && argumentsElement.ValueKind != JsonValueKind.Null
            ? argumentsElement.Clone()
            : EmptyArguments;

        var result = _tools
            .InvokeAsync(sessionId, name, arguments, CancellationToken.None)
            .GetAwaiter().GetResult();

        return Result(id, BuildCall(result));
    }

    /// <summary>
    /// Builds one <c>tools/call</c> result from a <see cref="ProjectAgentToolResult"/>.
    ///
    /// The structured payload is the serialized result itself. The text
    /// content mirrors it for clients that read the unstructured part.
    /// </summary>
    internal static JsonObject BuildCall(ProjectAgentToolResult result)
    {
        var payload = JsonSerializer.SerializeToElement(result, AgentJson.Options);
        return new JsonObject
        {
            ["content"] = Content(payload, result.Image),
            ["structuredContent"] = JsonNode.Parse(payload.GetRawText()),
            // A failed tool is an outcome, not a protocol fault: CallTool above
            // already turned a malformed request into a JSON-RPC error.
            ["isError"] = !result.Success
        };
    }

    /// <summary>
    /// The result's unstructured content: serialized JSON, plus the image as
    /// its own content item when one came back.
    /// </summary>
    private static JsonArray Content(JsonElement payload, ProjectAgentImage? image)
    {
        var content = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = payload.GetRawText() }
        };
        if (image is not null && image.Content.Length > 0)
        {
            content.Add(new JsonObject
            {
                ["type"] = "image",
                ["mimeType"] = image.MimeType,
                ["data"] = Convert.ToBase64String(image.Content)
            });
        }
        return content;
    }

    /// <summary>
    /// A tool's input schema as a node; anything that is not a JSON object
    /// or array becomes an empty object.
    /// </summary>
    private static JsonNode SchemaNode(JsonElement schema)
    {
        return schema.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? JsonNode.Parse(schema.GetRawText())!
            : new JsonObject();
    }

    /// <summary>Renders a JSON-RPC success response.</summary>
    private static string Result(JsonElement? id, JsonNode result)
    {
        return new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = IdNode(id),
            ["result"] = result
        }.ToJsonString(AgentJson.Options);
    }

    /// <summary>Renders a JSON-RPC error response.</summary>
    private static string Error(JsonElement? id, int code, string message)
    {
        return new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = IdNode(id),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        }.ToJsonString(AgentJson.Options);
    }

    /// <summary>A JSON-RPC id may be a number, a string or null - and echoes back verbatim.</summary>
    private static JsonNode? IdNode(JsonElement? id)
    {
        return id is { ValueKind: not JsonValueKind.Undefined } element
            ? JsonNode.Parse(element.GetRawText())
            : null;
    }
}
