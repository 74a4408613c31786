using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrareTor.Agent.Contracts;
using DrareTor.Stubs.AgentBridge;

namespace DrareTor.Tests;

// Runs the connector program as AI clients do (stdin/stdout) against the Studio bridge stand-in.
public sealed class AgentConnectorTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps each test's discovery and project folders apart from any
    /// other test running at the same time.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "draretor-connector-" + Guid.NewGuid().ToString("N"));
    private readonly string _discovery;
    private readonly string _workspace;

    public AgentConnectorTests()
    {
        // The discovery folder is not created here. The tests write files into it only after the
        // bridge or the connector has started.
        _discovery = Path.Combine(_root, "discovery");
        _workspace = Path.Combine(_root, "project");
        Directory.CreateDirectory(_workspace);
        // The "boiler-plant" id written here is what GetProjectSummary must report later, which
        // proves the call reached this workspace.
        Assert.True(AgentProjectWorkspace.TryWrite(_workspace, "boiler-plant", Path.Combine(_workspace, "Boiler.metaproj"), "Boiler plant", out _));
    }

    public void Dispose()
    {
        // Directory.Delete throws on a missing folder, so a constructor that failed before
        // creating the root must not turn Dispose into a second failure.
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task InitializeToolsListAndToolCall_AreRelayedToTheBridge_OneCompactLineEach()
    {
        using var bridge = new AgentBridgeStandIn(_discovery, _workspace);
        bridge.Start();
        await using var connector = Connector.Start(_discovery, _workspace);

        var initialize = await connector.RequestAsync("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05","clientInfo":{"name":"test"}}}""");
        Assert.Equal(AgentContractIdentity.Current.Fingerprint, (string?)initialize["result"]!["serverInfo"]!["contract"]!["fingerprint"]);
        // A notification gets no reply line, so it goes through NotifyAsync. RequestAsync would
        // wait for a line that never comes and time out after 20 seconds.
        await connector.NotifyAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");

        // A string id is used on purpose: the reply must echo "two" unchanged, not only numeric
        // ids.
        var list = await connector.RequestAsync("""{"jsonrpc":"2.0","id":"two","method":"tools/list"}""");
        Assert.Equal("two", (string?)list["id"]);
        var names = list["result"]!["tools"]!.AsArray().Select(tool => (string?)tool!["name"]).ToArray();
        // The names must come back in catalog order, not merely as the same set.
        Assert.Equal(AgentToolCatalog.Build().Select(tool => tool.Name), names);
        Assert.Equal(42, names.Length);

        // The connector announces itself where the Studio looks, for as long as it runs.
        var record = Assert.Single(ConnectorRuntimeRecord.ReadAll(_discovery));
        Assert.True(record.IsCurrent);
        Assert.Equal(connector.ProcessId, record.ProcessId);

        var call = await connector.RequestAsync("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"GetProjectSummary","arguments":{}}}""");
        Assert.False((bool)call["result"]!["isError"]!);
        Assert.Equal("boiler-plant", (string?)call["result"]!["structuredContent"]!["data"]!["id"]);

        // A Studio that ended the session (401) is found again and the call still answers.
        bridge.EndAllSessions();
        var again = await connector.RequestAsync("""{"jsonrpc":"2.0","id":4,"method":"ping"}""");
        Assert.NotNull(again["result"]);

        // Closing stdin is the connector's signal to end. Its runtime record must be gone once it
        // has exited.
        await connector.CloseInputAsync();
        Assert.Empty(ConnectorRuntimeRecord.ReadAll(_discovery));
    }

    [Fact]
    public async Task NoBridge_AnswersAJsonRpcErrorThatSaysSo()
    {
        // No bridge is started, so discovery finds nothing to relay to.
        await using var connector = Connector.Start(_discovery, _workspace);

        await connector.NotifyAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        var reply = await connector.RequestAsync("""{"jsonrpc":"2.0","id":7,"method":"tools/list"}""");

        Assert.Equal(7, (int)reply["id"]!);
        Assert.Contains("No running DrareTor Studio bridge", (string?)reply["error"]!["message"]);
        // A malformed line still gets its own reply, with -32700 (the JSON-RPC parse error code),
        // and the connector keeps serving after the earlier error.
        var parse = await connector.RequestAsync("{ not json");
        Assert.Equal(-32700, (int)parse["error"]!["code"]!);
    }

    [Fact]
    public async Task BridgeWithAnotherProjectOpen_IsAToolError()
    {
        var other = Path.Combine(_root, "other");
        Directory.CreateDirectory(other);
        // The bridge advertises a different project folder from the one the connector is given
        // with --workspace.
        using var bridge = new AgentBridgeStandIn(_discovery, other);
        bridge.Start();
        await using var connector = Connector.Start(_discovery, _workspace);

        // The arguments object is left out, yet the answer is a tool result with isError true, not
        // a JSON-RPC error.
        var call = await connector.RequestAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"GetProjectSummary"}}""");

        Assert.True((bool)call["result"]!["isError"]!);
        Assert.Contains("another project folder", (string?)call["result"]!["content"]![0]!["text"]);
    }

    [Fact]
    public async Task IntegrationDisabled_RefusesToRelay()
    {
        using var bridge = new AgentBridgeStandIn(_discovery, _workspace);
        bridge.Start();
        // The flag is written after the bridge starts and before the connector starts, so the
        // connector sees integration disabled from its first request.
        File.WriteAllText(Path.Combine(_discovery, "integration.json"), """{ "enabled": false }""");
        await using var connector = Connector.Start(_discovery, _workspace);

        var reply = await connector.RequestAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""");

        Assert.Contains("not enabled", (string?)reply["error"]!["message"]);
    }

    [Fact]
    public async Task ShutdownRequestFromTheStudio_StopsTheConnector()
    {
        await using var connector = Connector.Start(_discovery, _workspace);
        // The ping makes sure the connector is up and reading before the shutdown file appears.
        await connector.RequestAsync("""{"jsonrpc":"2.0","id":1,"method":"ping"}""");

        // The request file is named after the connector's own process id inside the connectors
        // folder. Its text content is arbitrary here.
        File.WriteAllText(Path.Combine(_discovery, "connectors", $"shutdown.{connector.ProcessId}.request"), "shutdown test");

        Assert.True(await connector.WaitForExitAsync(TimeSpan.FromSeconds(10)));
        // The connector must remove its own runtime record when it stops on request, not only when
        // its input closes.
        Assert.False(File.Exists(ConnectorRuntimeRecord.FilePath(_discovery, connector.ProcessId)));
    }

    private sealed class Connector : IAsyncDisposable
    {
        private readonly Process _process;

        private Connector(Process process) => _process = process;

        public int ProcessId => _process.Id;

        public static Connector Start(string discovery, string workspace)
        {
            // Stderr is redirected and then drained by an empty handler, so the child cannot block
            // on a full stderr pipe while the test reads only stdout.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // The connector DLL is expected next to the test assembly in the build output, and it
            // is launched through the dotnet host.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DrareTor.Agent.Connector.dll"));
            start.ArgumentList.Add("--workspace");
            start.ArgumentList.Add(workspace);
            start.Environment["DRARETOR_AGENT_DISCOVERY_DIR"] = discovery;
            // The child's environment starts as a copy of the test runner's, so an instance
            // setting inherited from the runner is removed to keep discovery limited to the
            // temporary folder.
            start.Environment.Remove("DRARETOR_AGENT_INSTANCE");
            var process = Process.Start(start)!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            return new Connector(process);
        }

        public async Task<JsonNode> RequestAsync(string line)
        {
            await NotifyAsync(line);
            // Exactly one line is read per request. Any extra line a reply spans would be read as
            // the next request's answer. WaitAsync turns a silent connector into a
            // TimeoutException after 20 seconds instead of a hung test.
            var reply = await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.NotNull(reply);
            return JsonNode.Parse(reply)!;
        }

        public async Task NotifyAsync(string line)
        {
            await _process.StandardInput.WriteLineAsync(line);
            await _process.StandardInput.FlushAsync();
        }

        public async Task CloseInputAsync()
        {
            // After exit the rest of stdout must be empty. That proves the earlier initialized
            // notification produced no line still waiting to be read.
            _process.StandardInput.Close();
            Assert.True(await WaitForExitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(string.Empty, await _process.StandardOutput.ReadToEndAsync()); // nothing owed to the notification
        }

        public async Task<bool> WaitForExitAsync(TimeSpan timeout)
        {
            try
            {
                // On timeout WaitAsync throws, but the process keeps running. DisposeAsync is what
                // kills it.
                await _process.WaitForExitAsync().WaitAsync(timeout);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Only a still-running process is killed. Kill on one that has already exited would
            // throw.
            if (!_process.HasExited)
            {
                _process.Kill();
                await _process.WaitForExitAsync();
            }
            _process.Dispose();
        }
    }
}
