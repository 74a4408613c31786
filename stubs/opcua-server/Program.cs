// Stand-in for an OPC UA server. Usage:
//   dotnet run --project stubs/opcua-server -- [--port 4840] [--node "ns=2;s=Boiler.Temperature|Double|21.5[|ro]" ...]
using DrareTor.Stubs.OpcUaServer;

var port = args.SkipWhile(arg => arg != "--port").Skip(1).Select(int.Parse).FirstOrDefault(4840);
var server = new OpcUaStandInServer(port);
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] != "--node") continue;
    var parts = args[i + 1].Split('|');
    server.AddVariable(parts[0], parts[1], parts[2], writable: parts.Length < 4 || parts[3] != "ro");
}

await using (server.Start())
{
    Console.WriteLine($"OPC UA server stand-in listening on {server.EndpointUrl}. Ctrl+C stops it.");
    var stop = new TaskCompletionSource();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
    await stop.Task;
}
