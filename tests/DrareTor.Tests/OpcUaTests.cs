/*
 * Drives OpcUaProtocolDriver against a local OPC UA server that each test starts with four Boiler
 * variables. The tests cover polling into a TagEngine, writes with read-back, browsing, and the
 * errors that a server or an unreachable endpoint produces. Polling tests register descriptors in
 * a TagEngine, hand it to the driver and call StartAsync, then wait on tag state through
 * WaitForAsync. Writes, probes and browses are called directly and work with an empty engine. An
 * address is the endpoint with a security query, then a pipe, then the NodeId, and
 * OpcUaAddress.TryParse checks the NodeId syntax.
 */
using System.Net;
using System.Net.Sockets;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime.Core;
using DrareTor.Stubs.OpcUaServer;

namespace DrareTor.Tests;

public sealed class OpcUaTests
{
    private static RuntimeTagDescriptor Tag(string id, string endpoint, string nodeId, TagDataType type = TagDataType.Double, bool writable = true) =>
        new(id, type, "", $"{endpoint}?security=none|{nodeId}", null, writable, null, null, TagProtocol.OpcUa,
            50, true, 1, 0, null, id, "", null);

    private static async Task<RuntimeTagState> WaitForAsync(TagEngine tags, string id, Func<RuntimeTagState, bool> condition)
    {
        // 200 tries 25 ms apart give the driver about five seconds to reach the state before the
        // test fails.
        for (var i = 0; i < 200; i++)
        {
            if (tags.TryGetState(id, out var state) && condition(state))
            {
                return state;
            }

            await Task.Delay(25);
        }

        // The last state, possibly absent, goes into the failure message to show how far the tag
        // got.
        tags.TryGetState(id, out var last);
        throw new Xunit.Sdk.XunitException($"Tag {id} never reached the expected state; last: {last}");
    }

    private static OpcUaStandInServer Server()
    {
        // Serial is the only variable created read-only, which the write test relies on for its
        // refusal.
        var server = new OpcUaStandInServer();
        server.AddVariable("ns=2;s=Boiler.Temperature", "Double", 21.5);
        server.AddVariable("ns=2;s=Boiler.Running", "Boolean", true);
        server.AddVariable("ns=2;s=Boiler.Setpoint", "Int32", 60);
        server.AddVariable("ns=2;s=Boiler.Serial", "String", "B-17", writable: false);
        // Start returns the running server, whose EndpointUrl the descriptors use.
        return server.Start();
    }

    [Fact]
    public async Task Tags_are_polled_and_follow_a_changed_node()
    {
        await using var server = Server();
        var tags = new TagEngine([
            Tag("temperature", server.EndpointUrl, "ns=2;s=Boiler.Temperature"),
            Tag("running", server.EndpointUrl, "ns=2;s=Boiler.Running", TagDataType.Boolean),
            Tag("missing", server.EndpointUrl, "ns=2;s=Boiler.Nothing"),
        ]);
        await using var driver = new OpcUaProtocolDriver(tags);
        await driver.StartAsync();

        Assert.Equal(21.5, (await WaitForAsync(tags, "temperature", s => s.Quality == TagQuality.Good)).Value);
        Assert.Equal(true, (await WaitForAsync(tags, "running", s => s.Quality == TagQuality.Good)).Value);
        Assert.Contains("BadNodeIdUnknown", (await WaitForAsync(tags, "missing", s => s.Quality == TagQuality.Bad)).Error);

        // A change made on the server must show up at a later poll, here 21.5 becoming 23.25.
        server.SetValue("ns=2;s=Boiler.Temperature", 23.25);
        await WaitForAsync(tags, "temperature", s => Equals(s.Value, 23.25));
    }

    [Fact]
    public async Task A_write_reaches_the_node_and_is_read_back_and_the_server_refusal_is_returned()
    {
        await using var server = Server();
        // No StartAsync and no registered tags: WriteAsync and ProbeAsync take the descriptor
        // itself.
        await using var driver = new OpcUaProtocolDriver(new TagEngine([]));

        // The server node is Int32 while the tag is Integer, so the value goes in and comes back
        // as the long 75L, and a separate probe reads the same value.
        var written = await driver.WriteAsync(Tag("setpoint", server.EndpointUrl, "ns=2;s=Boiler.Setpoint", TagDataType.Integer), 75L);
        Assert.True(written.Success, written.Error);
        Assert.Equal(75L, written.Sample!.Value);
        var probe = await driver.ProbeAsync(Tag("setpoint", server.EndpointUrl, "ns=2;s=Boiler.Setpoint", TagDataType.Integer));
        Assert.Equal(75L, probe.Value);

        // A server refusal is reported as DeviceRefused, with the server's status code text kept
        // in Error.
        var unknown = await driver.WriteAsync(Tag("ghost", server.EndpointUrl, "ns=2;s=Boiler.Ghost"), 1.0);
        Assert.False(unknown.Success);
        Assert.Equal(CommandFailureKind.DeviceRefused, unknown.FailureKind);
        Assert.Contains("BadNodeIdUnknown", unknown.Error);
        // Serial was added with writable: false, so the server answers BadNotWritable even though
        // the descriptor says writable.
        var readOnly = await driver.WriteAsync(Tag("serial", server.EndpointUrl, "ns=2;s=Boiler.Serial", TagDataType.String), "X");
        Assert.Contains("BadNotWritable", readOnly.Error);
    }

    [Fact]
    public async Task Browse_lists_the_nodes_under_a_node_and_an_unreachable_endpoint_makes_tags_bad()
    {
        await using var server = Server();
        await using var driver = new OpcUaProtocolDriver(new TagEngine([]));
        // A null start node browses from the top; paths come back in the listed order with slashes
        // between levels, and a variable carries its type, writability and namespace URI.
        var nodes = await driver.BrowseAsync(new RuntimeOpcUaBrowseRequest(server.EndpointUrl, null, UseSecurity: false));
        Assert.Equal(["Boiler", "Boiler/Running", "Boiler/Serial", "Boiler/Setpoint", "Boiler/Temperature"], nodes.Select(node => node.BrowsePath));
        var temperature = Assert.Single(nodes, node => node.NodeId == "ns=2;s=Boiler.Temperature");
        Assert.True(temperature.IsVariable && temperature.Writable);
        Assert.Equal("Double", temperature.DataType);
        Assert.Equal("urn:draretor:opcua-standin:nodes", temperature.NamespaceUri);
        // Browsing from the Boiler node returns only its four variables, not Boiler itself.
        var under = await driver.BrowseAsync(new RuntimeOpcUaBrowseRequest(server.EndpointUrl, "ns=2;s=Boiler", false));
        Assert.Equal(4, under.Count);

        // Binding to port 0 and stopping at once yields a loopback port with no listener, so
        // connecting to it fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var tags = new TagEngine([Tag("remote", $"opc.tcp://127.0.0.1:{port}", "ns=2;s=Boiler.Temperature")]);
        await using var offline = new OpcUaProtocolDriver(tags);
        await offline.StartAsync();
        Assert.Contains("BadNotConnected", (await WaitForAsync(tags, "remote", s => s.Quality == TagQuality.Bad)).Error);
        // The first scheduler worker reports reconnecting while the endpoint stays unreachable.
        Assert.Equal("reconnecting", offline.GetSchedulerDiagnostics().Workers[0].Mode);
    }

    [Theory]
    [InlineData("opc.tcp://127.0.0.1:4840|ns=x;s=Tag", "namespace index")]
    [InlineData("opc.tcp://127.0.0.1:4840|ns=2;i=12a", "not a valid i= identifier")]
    [InlineData("opc.tcp://127.0.0.1:4840|Tag", "expected i=, s=, g= or b=")]
    public void A_node_id_with_bad_syntax_is_refused_when_the_address_is_parsed(string address, string reason)
    {
        // Three syntax faults in the NodeId part: a namespace index that is not a number, an i=
        // identifier containing a letter, and an identifier with no i=, s=, g= or b= prefix; each
        // error starts with Invalid OPC UA NodeId and names its fault.
        Assert.False(OpcUaAddress.TryParse(address, out _, out var error));
        Assert.Contains("Invalid OPC UA NodeId", error);
        Assert.Contains(reason, error);
    }
}
