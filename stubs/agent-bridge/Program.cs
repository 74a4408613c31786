// Stand-in for the DrareTor Studio's local agent bridge: serves one project folder until Ctrl+C.
// Usage: DrareTor.Stubs.AgentBridge --discovery <folder> --workspace <project folder>
using System.Runtime.InteropServices;
using DrareTor.Stubs.AgentBridge;

string? Option(string name) => Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;

var discovery = Option("--discovery") ?? Environment.GetEnvironmentVariable("DRARETOR_AGENT_DISCOVERY_DIR");
var workspace = Option("--workspace") ?? Environment.CurrentDirectory;
if (string.IsNullOrWhiteSpace(discovery))
{
    Console.Error.WriteLine("Usage: DrareTor.Stubs.AgentBridge --discovery <folder> --workspace <project folder>");
    return 2;
}

using var bridge = new AgentBridgeStandIn(discovery, workspace);
bridge.Start();
Console.WriteLine($"Agent bridge stand-in on {bridge.Endpoint} for {bridge.WorkspaceRoot}; discovery record in {discovery}. Ctrl+C to stop.");
var stopped = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stopped.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stopped.TrySetResult(); });
await stopped.Task;
return 0;
