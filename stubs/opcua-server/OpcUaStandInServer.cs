// Stand-in for an OPC UA server (SecurityPolicy None, anonymous): holds named variable nodes in memory under the
// Objects folder (i=85) and serves Read, Write and Browse to the stand-in Opc.Ua client over plain JSON lines on 127.0.0.1.
// A string node id with dots (ns=2;s=Boiler.Temperature) sits under its implicit folder (ns=2;s=Boiler).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Opc.Ua;

namespace DrareTor.Stubs.OpcUaServer;

public sealed class OpcUaStandInServer : IAsyncDisposable
{
    private const string ObjectsFolder = "i=85";
    private static readonly string[] Namespaces = ["http://opcfoundation.org/UA/", "urn:draretor:opcua-standin:server", "urn:draretor:opcua-standin:nodes"];
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<TcpClient> _connections = [];
    private readonly Dictionary<string, Variable> _variables = new(StringComparer.Ordinal);
    private Task? _accepting;

    public OpcUaStandInServer(int port = 0) => _listener = new TcpListener(IPAddress.Loopback, port);

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string EndpointUrl => $"opc.tcp://127.0.0.1:{Port}";

    /// <summary>Adds a variable node of an OPC UA built-in type (Boolean, Int16 ... Double, String).</summary>
    public void AddVariable(string nodeId, string dataType, object? value, bool writable = true)
    {
        if (!WireValue.TryConvert(value, dataType, out var typed))
            throw new ArgumentException($"'{value}' is not a {dataType}; types: {string.Join(", ", WireValue.Types)}.");
        lock (_variables) _variables[Canonical(nodeId)!] = new Variable(dataType, writable) { Value = typed, Timestamp = DateTime.UtcNow };
    }

    /// <summary>Changes a node's value as the process would.</summary>
    public void SetValue(string nodeId, object? value)
    {
        lock (_variables)
        {
            var variable = _variables[Canonical(nodeId)!];
            if (!WireValue.TryConvert(value, variable.DataType, out var typed)) throw new ArgumentException($"'{value}' is not a {variable.DataType}.");
            variable.Value = typed;
            variable.Timestamp = DateTime.UtcNow;
        }
    }

    public OpcUaStandInServer Start()
    {
        _listener.Start();
        _accepting = AcceptAsync(_stopping.Token);
        return this;
    }

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(cancellationToken); }
            catch (Exception) { return; }
            lock (_connections) _connections.Add(client);
            _ = ServeAsync(client, cancellationToken);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        try
        {
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                JsonObject reply;
                try { reply = Handle(JsonNode.Parse(line)!.AsObject()); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    reply = Fault(StatusCodes.BadCommunicationError, exception.Message);
                }
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"), cancellationToken);
            }
        }
        catch (Exception) { }
    }

    private JsonObject Handle(JsonObject request)
    {
        switch (request["service"]?.GetValue<string>())
        {
            case "Hello":
                return request["security"]?.GetValue<string>() == "None"
                    ? new JsonObject { ["status"] = StatusCodes.Good, ["namespaces"] = new JsonArray(Namespaces.Select(uri => (JsonNode)uri).ToArray()) }
                    : Fault(StatusCodes.BadSecurityPolicyRejected, "This server offers SecurityPolicy None only.");
            case "Read":
                var results = new JsonArray();
                foreach (var node in request["nodes"]!.AsArray())
                {
                    lock (_variables)
                    {
                        // Only variable nodes are found here, so reading a folder such as i=85 or
                        // ns=2;s=Boiler gives BadNodeIdUnknown. An OPC UA server finds such an
                        // Object node and rejects a Value read of it with BadAttributeIdInvalid.
                        results.Add(Find(node!.GetValue<string>()) is { } variable
                            ? new JsonObject { ["status"] = StatusCodes.Good, ["value"] = WireValue.Encode(variable.Value), ["type"] = variable.DataType, ["timestamp"] = variable.Timestamp }
                            : new JsonObject { ["status"] = StatusCodes.BadNodeIdUnknown });
                    }
                }
                return new JsonObject { ["status"] = StatusCodes.Good, ["results"] = results };
            case "Write":
                lock (_variables)
                {
                    var target = Find(request["node"]!.GetValue<string>());
                    uint result = target is null ? StatusCodes.BadNodeIdUnknown
                        : !target.Writable ? StatusCodes.BadNotWritable
                        : !WireValue.TryConvert(request["value"]?.GetValue<System.Text.Json.JsonElement>(), target.DataType, out var typed) ? StatusCodes.BadTypeMismatch
                        : Store(target, typed);
                    return new JsonObject { ["status"] = StatusCodes.Good, ["result"] = result };
                }
            case "Browse":
                return Browse(request["node"]!.GetValue<string>());
            default:
                return Fault(StatusCodes.BadCommunicationError, "Unknown service.");
        }
    }

    private static uint Store(Variable variable, object? value)
    {
        variable.Value = value;
        variable.Timestamp = DateTime.UtcNow;
        return StatusCodes.Good;
    }

    private JsonObject Browse(string nodeId)
    {
        var parent = Canonical(nodeId);
        if (parent is null) return Fault(StatusCodes.BadNodeIdInvalid, $"'{nodeId}' is not a node id.");
        var references = new JsonArray();
        lock (_variables)
        {
            var children = new SortedDictionary<string, Variable?>(StringComparer.Ordinal);
            foreach (var (id, variable) in _variables)
            {
                // Walk up the implicit folders until the child directly under the browsed node is found.
                for (var current = id; current is not null; current = ParentOf(current))
                {
                    if (ParentOf(current) == parent)
                    {
                        children.TryAdd(current, current == id ? variable : null);
                        break;
                    }
                }
            }
            if (children.Count == 0 && parent != ObjectsFolder && !_variables.ContainsKey(parent) && !_variables.Keys.Any(id => id.StartsWith(parent + ".", StringComparison.Ordinal)))
                return Fault(StatusCodes.BadNodeIdUnknown, $"The server has no node '{nodeId}'.");
            foreach (var (id, variable) in children)
            {
                var name = NodeId.Parse(id).Identifier.Split('.')[^1];
                references.Add(new JsonObject
                {
                    ["nodeId"] = id, ["browseName"] = name, ["displayName"] = name,
                    ["nodeClass"] = variable is null ? nameof(NodeClass.Object) : nameof(NodeClass.Variable),
                    ["dataType"] = variable?.DataType, ["writable"] = variable?.Writable ?? false,
                });
            }
        }
        return new JsonObject { ["status"] = StatusCodes.Good, ["references"] = references };
    }

    private Variable? Find(string nodeId) => Canonical(nodeId) is { } id && _variables.TryGetValue(id, out var variable) ? variable : null;

    private static string? ParentOf(string id)
    {
        if (id == ObjectsFolder) return null;
        var node = NodeId.Parse(id);
        var dot = node.Identifier.LastIndexOf('.');
        return node.IdType == 's' && dot > 0 ? NodeId.Parse($"ns={node.NamespaceIndex};s={node.Identifier[..dot]}").ToString() : ObjectsFolder;
    }

    /// <summary>The ns= form of a node id, resolving nsu= against the namespace table; null when it is not a node id.</summary>
    private static string? Canonical(string nodeId)
    {
        try
        {
            var node = NodeId.Parse(nodeId);
            if (node.NamespaceUri is null) return node.ToString();
            var index = Array.IndexOf(Namespaces, node.NamespaceUri);
            return index < 0 ? null : NodeId.Parse($"ns={index};{node.IdType}={node.Identifier}").ToString();
        }
        catch (ServiceResultException) { return null; }
    }

    private static JsonObject Fault(uint status, string message) => new() { ["status"] = status, ["message"] = message };

    public async ValueTask DisposeAsync()
    {
        await _stopping.CancelAsync();
        _listener.Stop();
        lock (_connections) foreach (var connection in _connections) connection.Dispose();
        if (_accepting is not null) await _accepting;
        _stopping.Dispose();
    }

    private sealed class Variable(string dataType, bool writable)
    {
        public string DataType { get; } = dataType;
        public bool Writable { get; } = writable;
        public object? Value { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
