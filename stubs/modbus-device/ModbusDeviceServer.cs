// Stand-in for a PLC reached over Modbus TCP: holds coils, discrete inputs, holding and input registers in
// memory and serves function codes 01-06, 15 and 16 on 127.0.0.1 as the Modbus TCP specification describes.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DrareTor.Stubs.ModbusDevice;

public sealed class ModbusDeviceServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<TcpClient> _connections = [];
    private Task? _accepting;

    public ModbusDeviceServer(int port = 0) => _listener = new TcpListener(IPAddress.Loopback, port);

    public bool[] Coils { get; } = new bool[65536];
    public bool[] DiscreteInputs { get; } = new bool[65536];
    public ushort[] HoldingRegisters { get; } = new ushort[65536];
    public ushort[] InputRegisters { get; } = new ushort[65536];

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ModbusDeviceServer Start()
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
        var header = new byte[7];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, cancellationToken);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                if (length is < 2 or > 254) return;
                var pdu = new byte[length - 1];
                await stream.ReadExactlyAsync(pdu, cancellationToken);
                byte[] reply;
                lock (Coils) reply = Handle(pdu);
                var frame = new byte[7 + reply.Length];
                header.AsSpan(0, 4).CopyTo(frame);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                frame[6] = header[6];
                reply.CopyTo(frame, 7);
                await stream.WriteAsync(frame, cancellationToken);
            }
        }
        catch (Exception) { }
    }

    private byte[] Handle(byte[] pdu)
    {
        var function = pdu[0];
        // A request shorter than five bytes gets exception code 3 here whatever its function code.
        // The Modbus specification answers an unsupported function code with exception code 1.
        if (pdu.Length < 5) return Fault(function, 3);
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        switch (function)
        {
            case 0x01 or 0x02:
            {
                if (count is < 1 or > 2000) return Fault(function, 3);
                if (address + count > 65536) return Fault(function, 2);
                var bits = function == 0x01 ? Coils : DiscreteInputs;
                var reply = new byte[2 + (count + 7) / 8];
                reply[0] = function;
                reply[1] = (byte)(reply.Length - 2);
                for (var i = 0; i < count; i++)
                    if (bits[address + i]) reply[2 + i / 8] |= (byte)(1 << (i % 8));
                return reply;
            }
            case 0x03 or 0x04:
            {
                if (count is < 1 or > 125) return Fault(function, 3);
                if (address + count > 65536) return Fault(function, 2);
                var words = function == 0x03 ? HoldingRegisters : InputRegisters;
                var reply = new byte[2 + count * 2];
                reply[0] = function;
                reply[1] = (byte)(count * 2);
                for (var i = 0; i < count; i++)
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), words[address + i]);
                return reply;
            }
            case 0x05:
                if (count is not (0xFF00 or 0x0000)) return Fault(function, 3);
                Coils[address] = count == 0xFF00;
                return pdu[..5];
            case 0x06:
                HoldingRegisters[address] = count;
                return pdu[..5];
            case 0x0F or 0x10:
            {
                var bytes = pdu.Length > 5 ? pdu[5] : -1;
                var expected = function == 0x0F ? (count + 7) / 8 : count * 2;
                if (count < 1 || bytes != expected || pdu.Length != 6 + bytes) return Fault(function, 3);
                if (address + count > 65536) return Fault(function, 2);
                for (var i = 0; i < count; i++)
                {
                    if (function == 0x0F) Coils[address + i] = (pdu[6 + i / 8] >> (i % 8) & 1) != 0;
                    else HoldingRegisters[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                }
                return pdu[..5];
            }
            default:
                return Fault(function, 1);
        }
    }

    private static byte[] Fault(byte function, byte code) => [(byte)(function | 0x80), code];

    public async ValueTask DisposeAsync()
    {
        await _stopping.CancelAsync();
        _listener.Stop();
        lock (_connections)
        {
            foreach (var connection in _connections) connection.Dispose();
        }
        if (_accepting is not null) await _accepting;
        _stopping.Dispose();
    }
}
