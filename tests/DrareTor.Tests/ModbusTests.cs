using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime.Core;
using DrareTor.Security;
using DrareTor.Stubs.ModbusDevice;

namespace DrareTor.Tests;

public sealed class ModbusTests
{
    /// <summary>
    /// Only the id, data type, port, address, writability, scale and offset vary between tests. The
    /// address string is appended after the port and unit part of the URL.
    /// </summary>
    private static RuntimeTagDescriptor Tag(string id, int port, string address, TagDataType type = TagDataType.Double,
        double scale = 1, double offset = 0, bool writable = false) =>
        new(id, type, "", $"modbus-tcp://127.0.0.1:{port}/1/{address}", null, writable, null, null, TagProtocol.ModbusTcp,
            50, true, scale, offset, null, id, "", null);

    /// <summary>
    /// Tries up to 200 times with 25 ms between tries, about five seconds. It then fails with the
    /// tag's last state, which shows how far the tag got.
    /// </summary>
    private static async Task<RuntimeTagState> WaitForAsync(TagEngine tags, string id, Func<RuntimeTagState, bool> condition)
    {
        for (var i = 0; i < 200; i++)
        {
            if (tags.TryGetState(id, out var state) && condition(state))
            {
                return state;
            }

            await Task.Delay(25);
        }

        tags.TryGetState(id, out var last);
        throw new Xunit.Sdk.XunitException($"Tag {id} never reached the expected state; last: {last}");
    }

    [Fact]
    public async Task Polling_decodes_every_area_with_encoding_order_scale_and_offset_in_grouped_blocks()
    {
        await using var device = new ModbusDeviceServer().Start();
        device.HoldingRegisters[0] = 0xFFFB;                                  // int16 -5
        device.HoldingRegisters[1] = 250;                                     // uint16 250 × 0.1 + 2
        (device.HoldingRegisters[2], device.HoldingRegisters[3]) = (0x0000, 0x41AC); // float32 21.5, low word first
        // With little byte order, the two bytes swap to 0x3039, which is 12345.
        device.HoldingRegisters[4] = 0x3930;                                  // uint16 12345 with little byte order
        device.InputRegisters[7] = 42;
        device.Coils[3] = true;
        device.DiscreteInputs[9] = true;
        var port = device.Port;
        var tags = new TagEngine([
            Tag("signed", port, "holding-register/0?encoding=int16", TagDataType.Integer),
            Tag("scaled", port, "holding-register/1?encoding=uint16", scale: 0.1, offset: 2),
            Tag("float", port, "holding-register/2?encoding=float32-be&byteOrder=big&wordOrder=low"),
            Tag("swapped", port, "holding-register/4?encoding=uint16&byteOrder=little", TagDataType.Integer),
            Tag("input", port, "input-register/7?encoding=uint16", TagDataType.Integer),
            Tag("coil", port, "coil/3?encoding=bool", TagDataType.Boolean),
            Tag("discrete", port, "discrete-input/9", TagDataType.Boolean),
        ]);
        await using var driver = new ModbusTcpProtocolDriver(tags);
        await driver.StartAsync();

        // Integer tags come back as long values, hence -5L, while Double tags come back as double.
        Assert.Equal(-5L, (await WaitForAsync(tags, "signed", s => s.Quality == TagQuality.Good)).Value);
        var scaled = await WaitForAsync(tags, "scaled", s => s.Quality == TagQuality.Good);
        // The decoded display keeps the unscaled 250, and the raw value is its hex, 00FA.
        Assert.Equal(27.0, (double)scaled.Value!, 6);
        Assert.Equal("250", scaled.DecodedDisplayValue);
        Assert.Equal("00FA", scaled.RawValue);
        Assert.Equal(21.5, (await WaitForAsync(tags, "float", s => s.Quality == TagQuality.Good)).Value);
        Assert.Equal(12345L, (await WaitForAsync(tags, "swapped", s => s.Quality == TagQuality.Good)).Value);
        Assert.Equal(42L, (await WaitForAsync(tags, "input", s => s.Quality == TagQuality.Good)).Value);
        Assert.Equal(true, (await WaitForAsync(tags, "coil", s => s.Quality == TagQuality.Good)).Value);
        Assert.Equal(true, (await WaitForAsync(tags, "discrete", s => s.Quality == TagQuality.Good)).Value);

        // Holding registers 0..4 make one request; input registers, coils and discrete inputs one each.
        var worker = Assert.Single(driver.GetSchedulerDiagnostics().Workers);
        Assert.Equal(4, worker.BatchCount);
    }

    [Fact]
    public async Task A_write_goes_to_the_device_is_read_back_and_audited()
    {
        await using var device = new ModbusDeviceServer().Start();
        var directory = Directory.CreateTempSubdirectory("draretor-modbus-").FullName;
        var store = new SqliteRuntimeStore(Path.Combine(directory, "runtime.db"));
        var audit = new CommandAuditService(store, Path.Combine(directory, "logs"));
        var tags = new TagEngine([
            Tag("setpoint", device.Port, "holding-register/10?encoding=int32-be", scale: 0.5, writable: true),
            Tag("pump", device.Port, "coil/0?encoding=bool", TagDataType.Boolean, writable: true),
            Tag("level", device.Port, "input-register/0?encoding=uint16", writable: true),
        ]);
        await using var driver = new ModbusTcpProtocolDriver(tags);
        var commands = new RuntimeCommandService(tags, [driver]);
        var identity = new RuntimeAuditIdentity("instance", "1.0", "project", "sha", "1.0");
        // Every call builds a new context, so each write has its own OperationId to find in the
        // audit log.
        CommandContext Context(string tagId) => CommandContext.Create(CommandKind.TagWrite, SecurityPrincipal.LocalConsole(), tagId, identity, audit);

        var setpoint = Context("setpoint");
        // The engineering value is divided by the 0.5 scale to 140001, which is 0x000222E1 as an
        // int32. Big-endian puts 0x0002 in register 10 and 0x22E1 in register 11, the same pair
        // the audit record shows as "0002 22E1".
        var written = await commands.WriteAsync(setpoint, 70000.5);
        Assert.True(written.Success, written.Error);
        Assert.Equal(140001, (device.HoldingRegisters[10] << 16) | device.HoldingRegisters[11]);
        Assert.Equal(70000.5, written.Sample!.Value);
        Assert.True((await commands.WriteAsync(Context("pump"), true)).Success);
        Assert.True(device.Coils[0]);
        tags.TryGetState("setpoint", out var state);
        // After the write is confirmed, the tag engine holds the engineering value, not the raw
        // register value.
        Assert.Equal(70000.5, state.Value);

        // The level tag is marked writable, but it maps to an input register, so the write still
        // fails and the audit reason mentions read-only.
        var refused = Context("level");
        Assert.False((await commands.WriteAsync(refused, 1)).Success);

        var records = await store.ReadCommandsAsync(new CommandAuditQuery());
        var confirmed = Assert.Single(records, record => record.OperationId == setpoint.OperationId && record.Status == CommandStatus.Confirmed);
        Assert.Equal("0002 22E1", confirmed.RawValue);
        Assert.Contains(records, record => record.OperationId == refused.OperationId && record.Status == CommandStatus.Failed
            && record.Error!.Contains("read-only"));
    }

    [Fact]
    public async Task A_silent_device_makes_its_tags_bad_with_the_error_and_they_recover()
    {
        // The device is disposed in the middle of the test, so it is not held by await using.
        var device = new ModbusDeviceServer().Start();
        var port = device.Port;
        device.HoldingRegisters[0] = 7;
        var tags = new TagEngine([Tag("flow", port, "holding-register/0?encoding=uint16")]);
        await using var driver = new ModbusTcpProtocolDriver(tags);
        await driver.StartAsync();
        await WaitForAsync(tags, "flow", s => s.Quality == TagQuality.Good);

        await device.DisposeAsync();
        var bad = await WaitForAsync(tags, "flow", s => s.Quality == TagQuality.Bad);
        // The tag's error names the unreachable endpoint, and the worker reports the disconnected
        // mode.
        Assert.Contains($"127.0.0.1:{port}", bad.Error);
        Assert.NotNull(driver.GetSchedulerDiagnostics().LastError);
        Assert.Equal("disconnected", driver.GetSchedulerDiagnostics().Workers[0].Mode);

        // A new device on the same port stands for the old one coming back. The tag must return to
        // Good with the new value 8, read as a double because the tag type defaults to Double.
        await using var again = new ModbusDeviceServer(port).Start();
        again.HoldingRegisters[0] = 8;
        Assert.Equal(8.0, (await WaitForAsync(tags, "flow", s => s.Quality == TagQuality.Good)).Value);
        // After recovery the last error is cleared and at least one reconnect has been counted.
        Assert.Null(driver.GetSchedulerDiagnostics().LastError);
        Assert.True(driver.GetSchedulerDiagnostics().ReconnectCount >= 1);
    }

    [Fact]
    public async Task Probe_reads_one_descriptor_once_and_rejects_an_unparsable_address()
    {
        await using var device = new ModbusDeviceServer().Start();
        device.HoldingRegisters[5] = 1234;
        // The driver is never started and its engine has no tags, so a probe reads the device
        // directly, once, without the poller.
        await using var driver = new ModbusTcpProtocolDriver(new TagEngine([]));
        var probes = new RuntimeTagProbeService([driver]);

        // The raw 1234 is 04D2 in hex and scales by 0.01 to 12.34.
        var result = await probes.ProbeAsync(Tag("probe", device.Port, "holding-register/5?encoding=uint16", scale: 0.01));
        Assert.True(result.Success, result.Error);
        Assert.Equal("1234", result.DecodedDisplayValue);
        Assert.Equal("12.34", result.EngineeringDisplayValue);
        Assert.Equal("04D2", result.RawHex);

        // The plural "holding-registers" is not a known area name.
        var rejected = await probes.ProbeAsync(Tag("probe", device.Port, "holding-registers/5"));
        Assert.False(rejected.Success);
        Assert.Contains("Unknown Modbus area", rejected.Error);
        // A coil address with a uint16 encoding is refused, because coils require encoding=bool.
        var missing = await probes.ProbeAsync(Tag("probe", device.Port, "coil/1?encoding=uint16"));
        Assert.Contains("require encoding=bool", missing.Error);
    }
}
