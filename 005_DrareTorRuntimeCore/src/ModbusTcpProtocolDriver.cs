/*
 * Reads and writes Modbus TCP tags for the tag engine. StartAsync parses every enabled Modbus tag,
 * groups the valid ones by endpoint and starts one PollAsync loop per endpoint over blocks from
 * BuildBlocks. Each loop reads its blocks, slices out each tag's bytes, decodes and converts them,
 * and publishes the sample. The polling loop, WriteAsync and ProbeAsync share one client per
 * endpoint through _clients. DisposeAsync cancels the loops and waits for them before it disposes
 * the clients.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>
/// Modbus TCP tags: one polling worker per device endpoint reads neighbouring addresses in blocks, decodes each
/// tag with its encoding, byte and word order, scale and offset, and publishes it to the tag engine. Writes go
/// to the device and are read back; probes read one descriptor once.
/// </summary>
public sealed class ModbusTcpProtocolDriver : IRuntimeProtocolDriver, IRuntimeCommandDriver, IRuntimeProbeDriver, IRuntimeProtocolSchedulerDiagnostics
{
    /// <summary>
    /// The poll period for tags that set zero or a negative interval.
    /// </summary>
    private const int DefaultPollIntervalMs = 1000;
    private readonly TagEngine _tags;
    private readonly RuntimeProtocolSchedulerOptions _options;
    /// <summary>
    /// Keyed ignoring case, like the endpoint grouping in StartAsync, so a worker and the writes
    /// and probes to the same host:port share one client.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModbusTcpClient> _clients = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The poll loops started by StartAsync, which DisposeAsync awaits.
    /// </summary>
    private readonly List<Task> _running = [];
    /// <summary>
    /// Replaced as a whole at the end of StartAsync, so GetSchedulerDiagnostics reads a complete
    /// array.
    /// </summary>
    private ProtocolWorkerDiagnosticState[] _workers = [];
    /// <summary>
    /// Non-null while the workers run; it also serves as the already-started flag.
    /// </summary>
    private CancellationTokenSource? _stopping;

    public ModbusTcpProtocolDriver(TagEngine tags, RuntimeProtocolSchedulerOptions? options = null)
    {
        _tags = tags;
        // The block size limits used by BuildBlocks come from these options, which are validated
        // once here.
        _options = (options ?? new RuntimeProtocolSchedulerOptions()).Validate();
    }

    public string Name => "modbus-tcp";

    public TagProtocol Protocol => TagProtocol.ModbusTcp;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while running does nothing, so the workers are never started twice.
        if (_stopping is not null)
        {
            return Task.CompletedTask;
        }

        _stopping = new CancellationTokenSource();
        var tags = new List<(RuntimeTagDescriptor Tag, ModbusTagAddress Address)>();
        // The tag set is read once, so tags added to the engine later are not polled by these
        // workers.
        foreach (var tag in _tags.Definitions.Values.Where(item => item.Protocol == TagProtocol.ModbusTcp && item.Enabled))
        {
            if (ModbusTagAddress.TryParse(tag.Address, out var address, out var error))
            {
                tags.Add((tag, address!));
            }
            else
            {
                // A tag with an unparsable address is published Bad once, with the parse error,
                // and is never polled.
                Publish(tag, null, TagQuality.Bad, DateTimeOffset.UtcNow, error);
            }
        }

        var workers = new List<ProtocolWorkerDiagnosticState>();
        // There is one worker per host:port, compared ignoring case; different unit ids on one
        // endpoint share that worker and are split into blocks by unit.
        foreach (var device in tags.GroupBy(item => item.Address.Endpoint, StringComparer.OrdinalIgnoreCase))
        {
            var blocks = BuildBlocks(device.ToArray());
            var state = new ProtocolWorkerDiagnosticState(device.Key, device.Key, "polling", device.Count(), blocks.Count);
            // The worker polls as often as its fastest tag asks, so tags at 500 and 2000 ms give
            // both a 500 ms interval.
            var interval = device.Min(item => item.Tag.PollIntervalMs > 0 ? item.Tag.PollIntervalMs : DefaultPollIntervalMs);
            var token = _stopping.Token;
            workers.Add(state);
            // Task.Run gets no token, so the loop always starts and then ends by watching the
            // stopping token itself; any tag's address serves to select the endpoint's client.
            _running.Add(Task.Run(() => PollAsync(device.First().Address, blocks, interval, state, token), CancellationToken.None));
        }

        _workers = workers.ToArray();
        return Task.CompletedTask;
    }

    public ProtocolSchedulerDiagnostics GetSchedulerDiagnostics()
    {
        // Each worker's state is snapshotted once, and the error reported is the first non-null
        // one in worker order.
        var workers = _workers.Select(item => item.Snapshot()).ToArray();
        return new ProtocolSchedulerDiagnostics(Name, workers.Length, workers.Sum(item => item.TagCount), 0,
            workers.Sum(item => item.ReconnectCount), workers.Max(item => item.LastCycleUtc),
            workers.Select(item => item.LastError).FirstOrDefault(error => error is not null), workers);
    }

    public async Task<RuntimeTagProbeResult> ProbeAsync(RuntimeTagDescriptor definition, CancellationToken cancellationToken = default)
    {
        // Probes parse the address afresh, so they also work for tags that are not being polled.
        if (!ModbusTagAddress.TryParse(definition.Address, out var address, out var error))
        {
            return RuntimeTagProbeResult.Rejected(error!, definition.Id);
        }

        ModbusBlockReadResult block;
        try
        {
            // Any failure except a cancellation the caller requested becomes a Bad result instead
            // of an exception.
            block = await Client(address!).ReadAsync(address!.UnitId, address.Area, address.Offset, (ushort)address.Count, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new RuntimeTagProbeResult(false, definition.Id, TagQuality.Bad, DateTimeOffset.UtcNow, Error: exception.Message);
        }

        var reading = address.Decode(block.RawData, block.TimestampUtc);
        // A failed conversion still returns the raw reading with Bad quality, so the probe shows
        // what the device sent.
        var converted = TagEngineeringConversion.TryToEngineering(definition, reading.Value, out var value, out error);
        return new RuntimeTagProbeResult(converted, definition.Id, converted ? TagQuality.Good : TagQuality.Bad, reading.TimestampUtc,
            value, reading.Value, reading.RawWords, reading.RawHex, error);
    }

    public async Task<TagWriteResult> WriteAsync(RuntimeTagDescriptor definition, object? value, CancellationToken cancellationToken = default)
    {
        if (!ModbusTagAddress.TryParse(definition.Address, out var address, out var error))
        {
            return TagWriteResult.Rejected(error!);
        }

        // Discrete inputs and input registers are refused before anything is sent.
        if (address!.Area is ModbusDataArea.DiscreteInput or ModbusDataArea.InputRegister)
        {
            return TagWriteResult.Rejected($"The Modbus area {address.Area} is read-only.");
        }

        byte[] encoded;
        try
        {
            // A null from ToRaw becomes a FormatException, so every value that cannot be encoded
            // takes the rejection path below.
            encoded = address.Encode(TagEngineeringConversion.ToRaw(definition, value) ?? throw new FormatException("No value."));
        }
        catch (Exception exception) when (exception is OverflowException or FormatException or InvalidCastException)
        {
            return TagWriteResult.Rejected($"The value '{RuntimeCommandService.Describe(value)}' cannot be written as {address.Encoding}: {exception.Message}");
        }

        // The written bytes are rendered in the same way as a reading, so the result can show both
        // side by side.
        var writtenRaw = new ModbusReadResult(value ?? string.Empty, encoded, DateTimeOffset.UtcNow).RawWords;
        var client = Client(address);
        ModbusBlockReadResult block;
        try
        {
            // Coils take a single boolean write and registers a block write, and then the same
            // span is read back. Only Modbus refusals and timeouts become failed results here;
            // other exceptions reach the caller.
            _ = address.IsBit
                ? await client.WriteCoilAsync(address.UnitId, address.Offset, encoded[0] != 0, cancellationToken)
                : await client.WriteRegistersAsync(address.UnitId, address.Offset, encoded, cancellationToken);
            block = await client.ReadAsync(address.UnitId, address.Area, address.Offset, (ushort)address.Count, cancellationToken);
        }
        catch (ModbusException exception)
        {
            return new TagWriteResult(false, null, exception.Message, FailureKind: CommandFailureKind.DeviceRefused, WrittenRaw: writtenRaw);
        }
        catch (TimeoutException exception)
        {
            return new TagWriteResult(false, null, exception.Message, FailureKind: CommandFailureKind.Timeout, WrittenRaw: writtenRaw);
        }

        var reading = address.Decode(block.RawData, block.TimestampUtc);
        // The read-back value, not the requested one, is published and returned, with Bad quality
        // when it cannot be converted.
        TagEngineeringConversion.TryToEngineering(definition, reading.Value, out var confirmed, out error);
        var sample = new TagSample(definition.Id, confirmed, error is null ? TagQuality.Good : TagQuality.Bad, reading.TimestampUtc, error, TagValueOrigin.Command);
        Publish(definition, confirmed, sample.Quality, reading.TimestampUtc, error, reading);
        // Success needs the read bytes to equal the encoded bytes exactly, so a device that clamps
        // or rounds the value gives a readback mismatch that carries both raw forms.
        return block.RawData.AsSpan().SequenceEqual(encoded)
            ? TagWriteResult.Accepted(sample, reading.RawWords, reading.RawHex, writtenRaw, reading.TimestampUtc)
            : TagWriteResult.ReadbackMismatch($"The device reads back {reading.RawWords} after {writtenRaw} was written.",
                sample, reading.RawWords, reading.RawHex, writtenRaw, reading.TimestampUtc);
    }

    public async ValueTask DisposeAsync()
    {
        if (_stopping is not null)
        {
            // The workers are awaited before the clients are disposed, so no poll runs on a
            // disposed client.
            await _stopping.CancelAsync();
            await Task.WhenAll(_running);
            _stopping.Dispose();
            _stopping = null;
        }

        foreach (var client in _clients.Values)
        {
            await client.DisposeAsync();
        }
    }

    /// <summary>
    /// Endpoints are host:port, so every unit on one device shares one client.
    /// </summary>
    private ModbusTcpClient Client(ModbusTagAddress address) =>
        _clients.GetOrAdd(address.Endpoint, _ => new ModbusTcpClient(address.Host, address.Port));

    private async Task PollAsync(ModbusTagAddress device, IReadOnlyList<ModbusBlock> blocks, int intervalMs,
        ProtocolWorkerDiagnosticState state, CancellationToken cancellationToken)
    {
        var client = Client(device);
        while (!cancellationToken.IsCancellationRequested)
        {
            // The delay comes after the cycle, so the actual period is the read time plus
            // intervalMs.
            var started = DateTimeOffset.UtcNow;
            var watch = Stopwatch.StartNew();
            string? cycleError = null;
            var connected = true;
            foreach (var block in blocks)
            {
                try
                {
                    var result = await client.ReadAsync(block.UnitId, block.Area, block.Start, (ushort)block.Count, cancellationToken);
                    foreach (var (tag, address) in block.Tags)
                    {
                        var width = block.Area is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput ? 1 : 2;
                        // Width is one byte per bit and two per register, so in a block starting
                        // at 10, a tag at 12 spanning two registers takes bytes 4 to 7.
                        var raw = result.RawData.AsSpan((address.Offset - block.Start) * width, address.Count * width).ToArray();
                        var reading = address.Decode(raw, result.TimestampUtc);
                        var good = TagEngineeringConversion.TryToEngineering(tag, reading.Value, out var value, out var error);
                        Publish(tag, value, good ? TagQuality.Good : TagQuality.Bad, reading.TimestampUtc, error, reading);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // A cancellation during a read stops the worker without marking any tag Bad.
                    return;
                }
                catch (Exception exception)
                {
                    // A refusal touches one block; a lost device touches every tag the worker polls.
                    cycleError = exception.Message;
                    // A ModbusException means the device answered, so only this block's tags go
                    // Bad and the cycle carries on; any other failure marks all the worker's tags
                    // Bad and abandons the cycle until the next interval.
                    connected = exception is ModbusException;
                    foreach (var (tag, _) in connected ? block.Tags : blocks.SelectMany(item => item.Tags))
                    {
                        Publish(tag, null, TagQuality.Bad, DateTimeOffset.UtcNow, exception.Message);
                    }

                    if (!connected)
                    {
                        break;
                    }
                }
            }

            // The mode and error reflect the last failure in this cycle, and LastCycleUtc and its
            // duration advance only on cycles with no error.
            state.Mode = connected ? "polling" : "disconnected";
            state.ReconnectCount = client.ReconnectCount;
            state.LastError = cycleError;
            if (cycleError is null)
            {
                state.LastCycleUtc = started;
                state.LastCycleDuration = watch.Elapsed;
            }

            try
            {
                // A cancellation during the wait ends the loop.
                await Task.Delay(intervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Groups tags by unit and area into runs of neighbouring addresses no longer than one Modbus request allows.</summary>
    private List<ModbusBlock> BuildBlocks(IReadOnlyList<(RuntimeTagDescriptor Tag, ModbusTagAddress Address)> tags)
    {
        // Within each unit and area, tags are sorted by offset. A tag joins the current block when
        // it starts at or before the block's end and the widened block stays within the limit;
        // otherwise it opens a new block. Tags at 0 (two registers) and 2 (one register) form a
        // block of 3, while a tag at 5 starts a new block because gaps are not bridged.
        var blocks = new List<ModbusBlock>();
        foreach (var group in tags.GroupBy(item => (item.Address.UnitId, item.Address.Area)))
        {
            var limit = group.Key.Area is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput
                ? _options.ModbusMaxBitBlockSize
                : _options.ModbusMaxRegisterBlockSize;
            ModbusBlock? current = null;
            foreach (var item in group.OrderBy(item => item.Address.Offset))
            {
                var end = item.Address.Offset + item.Address.Count;
                if (current is not null && item.Address.Offset <= current.Start + current.Count && end - current.Start <= limit)
                {
                    // Math.Max keeps Count unchanged when a tag lies inside registers already
                    // covered, as when two tags share an address.
                    current.Count = Math.Max(current.Count, end - current.Start);
                    current.Tags.Add(item);
                    continue;
                }

                current = new ModbusBlock(group.Key.UnitId, group.Key.Area, item.Address.Offset) { Count = item.Address.Count };
                current.Tags.Add(item);
                blocks.Add(current);
            }
        }

        return blocks;
    }

    /// <summary>
    /// Tag states are published through here, passing the raw reading along with the value when
    /// there is one.
    /// </summary>
    private void Publish(RuntimeTagDescriptor tag, object? value, TagQuality quality, DateTimeOffset timestampUtc, string? error,
        ModbusReadResult? reading = null) =>
        _tags.Publish(tag.Id, value, quality, error, timestampUtc, RuntimeCommandService.Describe(reading?.Value), reading?.RawWords, reading?.RawHex);

    /// <summary>
    /// A contiguous read span whose Count grows as BuildBlocks adds tags.
    /// </summary>
    private sealed class ModbusBlock(byte unitId, ModbusDataArea area, ushort start)
    {
        public byte UnitId { get; } = unitId;
        public ModbusDataArea Area { get; } = area;
        public ushort Start { get; } = start;
        public int Count { get; set; }
        public List<(RuntimeTagDescriptor Tag, ModbusTagAddress Address)> Tags { get; } = [];
    }
}
