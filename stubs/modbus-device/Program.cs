// Stand-in for a PLC reached over Modbus TCP. Usage:
//   dotnet run --project stubs/modbus-device -- [--port 5020] [--set <area>/<offset>=<value> ...]
// areas: coil, discrete-input, holding-register, input-register; values are 16-bit words or 0/1.
using System.Globalization;
using DrareTor.Stubs.ModbusDevice;

var port = 5020;
var server = new ModbusDeviceServer(args.SkipWhile(arg => arg != "--port").Skip(1).Select(int.Parse).FirstOrDefault(port));
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] != "--set") continue;
    var (target, value) = (args[i + 1].Split('=')[0], ushort.Parse(args[i + 1].Split('=')[1], CultureInfo.InvariantCulture));
    var offset = int.Parse(target.Split('/')[1], CultureInfo.InvariantCulture);
    switch (target.Split('/')[0])
    {
        case "coil": server.Coils[offset] = value != 0; break;
        case "discrete-input": server.DiscreteInputs[offset] = value != 0; break;
        case "holding-register": server.HoldingRegisters[offset] = value; break;
        case "input-register": server.InputRegisters[offset] = value; break;
        default: throw new ArgumentException($"Unknown area in '{args[i + 1]}'.");
    }
}

await using (server.Start())
{
    Console.WriteLine($"Modbus TCP device stand-in listening on 127.0.0.1:{server.Port}. Ctrl+C stops it.");
    var stop = new TaskCompletionSource();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
    await stop.Task;
}
