/*
 * Relays MCP JSON-RPC traffic between a line-based reader and writer and the Studio bridge.
 * RunAsync reads one line at a time and hands it to HandleAsync, which parses it only to learn the
 * id, the method and, on initialize, the client name, then forwards the original text to the
 * bridge. Bridge failures become JSON-RPC errors, or a tool result flagged isError when a refused
 * session meets a tools/call. Bridge replies are reparsed and written back compact, one reply line
 * per request.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrareTor.Agent.Connector;

// MCP over stdio: one JSON-RPC message per line in, one compact reply per
// line out. Every message is relayed to the Studio's bridge, which answers
// initialize, tools/list and tools/call from its live catalog.
internal sealed class McpStdioServer
{
    /// <summary>
    /// The first two are the JSON-RPC standard codes for parse error and invalid request; -32000
    /// lies in the range JSON-RPC leaves for server-defined errors.
    /// </summary>
    private const int ParseErrorCode = -32700, InvalidRequestCode = -32600, BridgeUnavailableCode = -32000;

    // Compact, and without escaping what stdio needs no escape for.
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly BridgeClient _bridge;

    public McpStdioServer(BridgeClient bridge) => _bridge = bridge;

    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            string? line;
            try
            {
                // WaitAsync makes the wait end on cancellation even if the read itself keeps
                // pending; cancellation then ends the loop quietly instead of throwing.
                line = await input.ReadLineAsync(cancellationToken).AsTask().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A null line means the input has ended, so the server stops.
            if (line is null)
                return;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var reply = await HandleAsync(line, cancellationToken);
            if (reply is null)
                continue;
            // Flushing after every reply keeps a buffered writer from holding an answer the client
            // is waiting for.
            await output.WriteLineAsync(reply);
            await output.FlushAsync(cancellationToken);
        }
    }

    // The reply line for one message, or null when none is owed (a notification).
    public async Task<string?> HandleAsync(string line, CancellationToken cancellationToken)
    {
        JsonNode? message;
        try
        {
            // The literal text null parses to a null node and so is reported below as an invalid
            // request, not a parse error.
            message = JsonNode.Parse(line);
        }
        catch (JsonException exception)
        {
            // The id is unknown because the message could not be read, so the error carries a JSON
            // null id.
            return Error(null, ParseErrorCode, "Parse error: " + exception.Message);
        }

        if (message is not JsonObject request)
            return Error(null, InvalidRequestCode, "Invalid request: the message is not a JSON object.");

        // A present "id": null still counts as having an id, so such a message gets a reply.
        var hasId = request.TryGetPropertyValue("id", out var id);
        // Method stays null when it is missing or not a string.
        var method = request["method"] is JsonValue value && value.TryGetValue<string>(out var name) ? name : null;
        if (method == "initialize"
            && request["params"]?["clientInfo"]?["name"] is JsonValue client
            && client.TryGetValue<string>(out var clientName))
        {
            // The name is stored before the line is relayed, so it is already set when the bridge
            // sees the initialize request.
            _bridge.ClientName = clientName;
        }

        string? answer;
        try
        {
            // The original line is forwarded unchanged, not a re-serialized copy.
            answer = await _bridge.SendAsync(line, cancellationToken);
        }
        catch (BridgeUnavailableException exception)
        {
            // Notifications get no reply, even when relaying them failed.
            if (!hasId)
                return null;
            return exception.Refused && method == "tools/call"
                ? Result(id, ToolError(exception.Message))
                : Error(id, BridgeUnavailableCode, exception.Message);
        }

        // A null answer from the bridge means no reply is owed.
        if (answer is null)
            return null;

        // The Studio writes indented JSON; a reply must stay on one line.
        try
        {
            // Reparsing also catches an answer of literal null, which becomes an error instead of
            // an empty line.
            return JsonNode.Parse(answer)?.ToJsonString(Compact) ?? Error(id, BridgeUnavailableCode, "The DrareTor Studio bridge sent an empty reply.");
        }
        catch (JsonException)
        {
            return Error(id, BridgeUnavailableCode, "The DrareTor Studio bridge sent a reply that is not JSON.");
        }
    }

    /// <summary>
    /// The shape of a tool result: one text content item and isError set to true.
    /// </summary>
    private static JsonObject ToolError(string message) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message }),
        ["isError"] = true
    };

    /// <summary>
    /// The id is cloned because a JsonNode can belong to only one parent, and it still belongs to
    /// the parsed request.
    /// </summary>
    private static string Result(JsonNode? id, JsonNode result) => new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["result"] = result
    }.ToJsonString(Compact);

    private static string Error(JsonNode? id, int code, string message) => new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    }.ToJsonString(Compact);
}
