/*
 * Polls OPC UA nodes and publishes their values to the tag engine. It also serves one-off probes,
 * writes confirmed by a read-back, and browsing of the address space. StartAsync parses each
 * enabled OPC UA tag address, groups the tags by endpoint URL and security flag, and splits each
 * group into batches. It then starts one PollAsync task per group. Every read, write and browse
 * goes through SessionAsync, which caches one session per endpoint-and-security key and lets only
 * one caller at a time replace it. DisposeAsync cancels the shared stopping token, waits for the
 * pollers, then disposes the cached sessions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using Opc.Ua;
using Opc.Ua.Client;

namespace DrareTor.Runtime.Core;

/// <summary>
/// OPC UA tags (<c>opc.tcp://endpoint|node id</c>): one polling worker per endpoint reads its nodes in batches and
/// publishes them to the tag engine; writes are read back; probes read one node once; browse lists the address space.
/// </summary>
public sealed class OpcUaProtocolDriver : IRuntimeProtocolDriver, IRuntimeCommandDriver, IRuntimeProbeDriver, IRuntimeProtocolSchedulerDiagnostics
{
    /// <summary>
    /// Used for any tag whose PollIntervalMs is zero or negative.
    /// </summary>
    private const int DefaultPollIntervalMs = 1000;
    /// <summary>
    /// The standard OPC UA node id of the Objects folder, used as the browse root when the request
    /// names none.
    /// </summary>
    private const string ObjectsFolder = "i=85";
    private readonly TagEngine _tags;
    private readonly RuntimeProtocolSchedulerOptions _options;
    /// <summary>
    /// One gate per session key, created on first need, so only one caller at a time opens or
    /// replaces the session for that key.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _connecting = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "endpointUrl|useSecurity", the string SessionAsync builds; pollers, probes, writes
    /// and browses share these sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Poll tasks that DisposeAsync awaits after cancelling.
    /// </summary>
    private readonly List<Task> _running = [];
    /// <summary>
    /// One state per worker, which its poll loop updates; the array is swapped whole in StartAsync.
    /// </summary>
    private ProtocolWorkerDiagnosticState[] _workers = [];
    /// <summary>
    /// Non-null while started; StartAsync also uses it as its already-started guard.
    /// </summary>
    private CancellationTokenSource? _stopping;

    public OpcUaProtocolDriver(TagEngine tags, RuntimeProtocolSchedulerOptions? options = null)
    {
        _tags = tags;
        _options = (options ?? new RuntimeProtocolSchedulerOptions()).Validate();
    }

    public string Name => "opc-ua";

    public TagProtocol Protocol => TagProtocol.OpcUa;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start while running returns at once, so no endpoint gets two workers.
        if (_stopping is not null)
        {
            return Task.CompletedTask;
        }

        _stopping = new CancellationTokenSource();
        var tags = new List<(RuntimeTagDescriptor Tag, OpcUaAddress Address)>();
        foreach (var tag in _tags.Definitions.Values.Where(item => item.Protocol == TagProtocol.OpcUa && item.Enabled))
        {
            if (OpcUaAddress.TryParse(tag.Address, out var address, out var error))
            {
                tags.Add((tag, address!));
            }
            else
            {
                // A tag whose address does not parse is published Bad with the parse error and
                // gets no worker.
                _tags.Publish(tag.Id, null, TagQuality.Bad, error);
            }
        }

        var workers = new List<ProtocolWorkerDiagnosticState>();
        // Tags on the same URL but with a different security flag get separate workers and
        // separate sessions, matching the session key.
        foreach (var endpoint in tags.GroupBy(item => (item.Address.EndpointUrl, item.Address.UseSecurity)))
        {
            var items = endpoint.ToArray();
            // For example, 250 tags with a batch size of 100 give batches of 100, 100 and 50,
            // which means three reads per cycle.
            var batches = items.Chunk(_options.OpcUaMaxBatchSize).ToArray();
            var state = new ProtocolWorkerDiagnosticState(endpoint.Key.EndpointUrl, endpoint.Key.EndpointUrl, "polling", items.Length, batches.Length);
            // The fastest tag sets the cycle for the whole endpoint: intervals of 500, 0 and 2000
            // become min(500, 1000, 2000) = 500 ms.
            var interval = items.Min(item => item.Tag.PollIntervalMs > 0 ? item.Tag.PollIntervalMs : DefaultPollIntervalMs);
            var token = _stopping.Token;
            workers.Add(state);
            // The first tag's address stands for the whole group, because only its endpoint and
            // security flag are used to get the session. CancellationToken.None lets the task
            // always start so DisposeAsync can await it; stopping reaches the loop through the
            // token argument.
            _running.Add(Task.Run(() => PollAsync(items[0].Address, batches, interval, state, token), CancellationToken.None));
        }

        _workers = workers.ToArray();
        return Task.CompletedTask;
    }

    public ProtocolSchedulerDiagnostics GetSchedulerDiagnostics()
    {
        // Each worker is snapshotted once, so the sums, the maximum and the error all come from
        // the same readings.
        var workers = _workers.Select(item => item.Snapshot()).ToArray();
        // The first non-null worker error stands for the whole driver.
        return new ProtocolSchedulerDiagnostics(Name, workers.Length, workers.Sum(item => item.TagCount), 0,
            workers.Sum(item => item.ReconnectCount), workers.Max(item => item.LastCycleUtc),
            workers.Select(item => item.LastError).FirstOrDefault(error => error is not null), workers);
    }

    public async Task<RuntimeTagProbeResult> ProbeAsync(RuntimeTagDescriptor definition, CancellationToken cancellationToken = default)
    {
        // A bad address is rejected before any session is opened.
        if (!OpcUaAddress.TryParse(definition.Address, out var address, out var error))
        {
            return RuntimeTagProbeResult.Rejected(error!, definition.Id);
        }

        OpcUaReadValue reading;
        try
        {
            // Only ServiceResultException becomes a Bad probe; other exceptions reach the caller.
            reading = (await ReadAsync(address!, [address!], cancellationToken))[0];
        }
        catch (ServiceResultException exception)
        {
            return new RuntimeTagProbeResult(false, definition.Id, TagQuality.Bad, DateTimeOffset.UtcNow, Error: exception.Message);
        }

        // A node the server reports with a bad status comes back unsuccessful, with "nodeId:
        // status" as its error.
        if (!reading.Success)
        {
            return new RuntimeTagProbeResult(false, definition.Id, TagQuality.Bad, reading.TimestampUtc, Error: reading.Error);
        }

        // When conversion fails, the result is still returned with Bad quality and the server
        // value as DecodedValue.
        var converted = TagEngineeringConversion.TryToEngineering(definition, reading.Value, out var value, out error);
        return new RuntimeTagProbeResult(converted, definition.Id, converted ? TagQuality.Good : TagQuality.Bad, reading.TimestampUtc,
            value, reading.Value, Error: error);
    }

    public async Task<TagWriteResult> WriteAsync(RuntimeTagDescriptor definition, object? value, CancellationToken cancellationToken = default)
    {
        if (!OpcUaAddress.TryParse(definition.Address, out var address, out var error))
        {
            return TagWriteResult.Rejected(error!);
        }

        // The engineering value is turned into its raw form before writing; writtenRaw is its
        // text, which every result carries.
        var raw = TagEngineeringConversion.ToRaw(definition, value);
        var writtenRaw = RuntimeCommandService.Describe(raw);
        OpcUaReadValue reading;
        try
        {
            var session = await SessionAsync(address!, cancellationToken);
            var status = await session.WriteValueAsync(NodeId.Parse(address!.NodeId), raw, cancellationToken);
            // A non-good status is reported as a device refusal, and no read-back is attempted.
            if (!StatusCode.IsGood(status))
            {
                return new TagWriteResult(false, null, $"The server refused the write to {address.NodeId}: {status}.",
                    FailureKind: CommandFailureKind.DeviceRefused, WrittenRaw: writtenRaw);
            }

            // The node is read back to confirm what the server now holds.
            reading = (await ReadAsync(address, [address], cancellationToken))[0];
        }
        catch (ServiceResultException exception) when (exception.StatusCode.Code == StatusCodes.BadTimeout)
        {
            return new TagWriteResult(false, null, exception.Message, FailureKind: CommandFailureKind.Timeout, WrittenRaw: writtenRaw);
        }

        if (!reading.Success)
        {
            // The write went through but could not be confirmed; nothing is published to the tag
            // engine in this case.
            return TagWriteResult.ReadbackMismatch($"The value was written but could not be read back: {reading.Error}", writtenRaw: writtenRaw);
        }

        // A conversion error marks the sample Bad, but it is still published.
        TagEngineeringConversion.TryToEngineering(definition, reading.Value, out var confirmed, out error);
        var sample = new TagSample(definition.Id, confirmed, error is null ? TagQuality.Good : TagQuality.Bad, reading.TimestampUtc, error, TagValueOrigin.Command);
        var readBack = RuntimeCommandService.Describe(reading.Value);
        // The read-back value is published at once, so the tag engine need not wait for the next
        // poll to show it.
        _tags.Publish(definition.Id, confirmed, sample.Quality, error, reading.TimestampUtc, readBack);
        // The requested value goes through the same conversion before comparing. Equals compares
        // boxed values, so a boxed int 5 against a boxed long 5 is a mismatch.
        TagEngineeringConversion.TryToEngineering(definition, value, out var requested, out _);
        return Equals(requested, confirmed)
            ? TagWriteResult.Accepted(sample, readBack, null, writtenRaw, reading.TimestampUtc)
            : TagWriteResult.ReadbackMismatch($"The server reads back {readBack} after {writtenRaw} was written.",
                sample, readBack, null, writtenRaw, reading.TimestampUtc);
    }

    /// <summary>Lists the nodes under a node (the Objects folder when none is given), depth first, up to MaximumNodes.</summary>
    public async Task<IReadOnlyList<OpcUaBrowseNode>> BrowseAsync(RuntimeOpcUaBrowseRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank root means the Objects folder; any other root is trimmed.
        var root = string.IsNullOrWhiteSpace(request.RootNodeId) ? ObjectsFolder : request.RootNodeId.Trim();
        // The request is parsed with the tag address syntax; a parse error becomes an
        // ArgumentException.
        if (!OpcUaAddress.TryParse($"{request.EndpointUrl}|{root}", out var address, out var error))
        {
            throw new ArgumentException(error);
        }

        // The request's security flag replaces the one from parsing, so it selects which cached
        // session is used.
        address = address! with { UseSecurity = request.UseSecurity };
        var session = await SessionAsync(address, cancellationToken);
        var nodes = new List<OpcUaBrowseNode>();
        // A stack gives depth-first order.
        var pending = new Stack<(NodeId Node, string Path)>();
        pending.Push((NodeId.Parse(address.NodeId), string.Empty));
        // When MaximumNodes is zero or less, the loop never runs and the list is empty.
        while (pending.Count > 0 && nodes.Count < request.MaximumNodes)
        {
            var (node, path) = pending.Pop();
            var references = await session.BrowseAsync(node, cancellationToken);
            // Children are pushed in reverse so the first Object child is popped first, which
            // keeps the server's order. Only Object nodes are descended into; other nodes are
            // listed but not expanded.
            foreach (var reference in references.Reverse())
            {
                var browsePath = path.Length == 0 ? reference.BrowseName : $"{path}/{reference.BrowseName}";
                if (reference.NodeClass == NodeClass.Object)
                {
                    pending.Push((reference.NodeId, browsePath));
                }
            }

            // Stops part-way through a reference list once the cap is reached.
            foreach (var reference in references.TakeWhile(_ => nodes.Count < request.MaximumNodes))
            {
                // The namespace URI comes from the NodeId, otherwise from the session's table by
                // index; an index outside the table gives an empty string.
                var index = reference.NodeId.NamespaceIndex;
                nodes.Add(new OpcUaBrowseNode(reference.NodeId.ToString(),
                    reference.NodeId.NamespaceUri ?? (index < session.NamespaceUris.Count ? session.NamespaceUris[index] : string.Empty),
                    path.Length == 0 ? reference.BrowseName : $"{path}/{reference.BrowseName}", reference.DisplayName,
                    reference.DataType, reference.Writable, reference.NodeClass == NodeClass.Variable));
            }
        }

        return nodes;
    }

    public async ValueTask DisposeAsync()
    {
        if (_stopping is not null)
        {
            // Cancels first so the pollers leave their delay or read, then waits for them before
            // disposing the sessions they use.
            await _stopping.CancelAsync();
            await Task.WhenAll(_running);
            _stopping.Dispose();
            _stopping = null;
        }

        foreach (var session in _sessions.Values)
        {
            await session.DisposeAsync();
        }
    }

    private async Task PollAsync(OpcUaAddress endpoint, IReadOnlyList<(RuntimeTagDescriptor Tag, OpcUaAddress Address)[]> batches,
        int intervalMs, ProtocolWorkerDiagnosticState state, CancellationToken cancellationToken)
    {
        // Holds the previous cycle's session, so a different instance counts as a reconnect; the
        // first connection is not counted.
        Session? last = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = DateTimeOffset.UtcNow;
            var watch = Stopwatch.StartNew();
            string? cycleError = null;
            try
            {
                var session = await SessionAsync(endpoint, cancellationToken);
                if (last is not null && !ReferenceEquals(session, last))
                {
                    state.ReconnectCount++;
                }

                last = session;
                foreach (var batch in batches)
                {
                    // One server read per batch; readings line up with the batch items by index.
                    var readings = await ReadAsync(endpoint, batch.Select(item => item.Address).ToArray(), cancellationToken);
                    for (var i = 0; i < batch.Length; i++)
                    {
                        var (tag, _) = batch[i];
                        var reading = readings[i];
                        object? value = null;
                        var error = reading.Error;
                        // If the read failed, conversion is skipped, the value stays null and the
                        // read error is kept; otherwise conversion decides the quality and the
                        // error.
                        var good = reading.Success && TagEngineeringConversion.TryToEngineering(tag, reading.Value, out value, out error);
                        // The raw server value is described even when conversion fails.
                        _tags.Publish(tag.Id, value, good ? TagQuality.Good : TagQuality.Bad, error, reading.TimestampUtc,
                            RuntimeCommandService.Describe(reading.Value));
                    }
                }

                // Restores the mode after a successful cycle that followed a failure.
                state.Mode = "polling";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (ServiceResultException exception)
            {
                cycleError = exception.Message;
                state.Mode = "reconnecting";
                foreach (var (tag, _) in batches.SelectMany(batch => batch))
                {
                    _tags.Publish(tag.Id, null, TagQuality.Bad, exception.Message);
                }
            }

            state.LastError = cycleError;
            // The cycle time and duration advance only on success, so a stale LastCycleUtc shows
            // the endpoint is failing.
            if (cycleError is null)
            {
                state.LastCycleUtc = started;
                state.LastCycleDuration = watch.Elapsed;
            }

            try
            {
                // After a failure the wait is at least OpcUaReconnectDelayMs: an interval of 500
                // with a delay of 5000 waits 5000 ms; an interval of 10000 waits 10000 ms.
                await Task.Delay(cycleError is null ? intervalMs : Math.Max(intervalMs, _options.OpcUaReconnectDelayMs), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Reads nodes of one endpoint; a node the server can't read comes back with its status as the error.</summary>
    private async Task<IReadOnlyList<OpcUaReadValue>> ReadAsync(OpcUaAddress endpoint, IReadOnlyList<OpcUaAddress> nodes, CancellationToken cancellationToken)
    {
        var session = await SessionAsync(endpoint, cancellationToken);
        var values = await session.ReadValuesAsync(nodes.Select(item => NodeId.Parse(item.NodeId)).ToArray(), cancellationToken);
        // Good values carry the server's SourceTimestamp in UTC; bad ones are stamped with the
        // current time and get "nodeId: status" as their error.
        return values.Select((value, index) => StatusCode.IsGood(value.StatusCode)
                ? new OpcUaReadValue(value.Value, new DateTimeOffset(value.SourceTimestamp.ToUniversalTime()))
                : new OpcUaReadValue(null, DateTimeOffset.UtcNow, $"{nodes[index].NodeId}: {value.StatusCode}"))
            .ToArray();
    }

    /// <summary>The open session to an endpoint, opening a new one when there is none or the last one broke.</summary>
    private async Task<Session> SessionAsync(OpcUaAddress address, CancellationToken cancellationToken)
    {
        var key = $"{address.EndpointUrl}|{address.UseSecurity}";
        // Fast path without the gate, for when a connected session exists.
        if (_sessions.TryGetValue(key, out var session) && session.Connected)
        {
            return session;
        }

        var gate = _connecting.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Checks again after acquiring the gate, because another caller may have reconnected
            // while this one waited.
            if (_sessions.TryGetValue(key, out session))
            {
                if (session.Connected)
                {
                    return session;
                }

                // A disconnected session is disposed and removed before a new one is created.
                await session.DisposeAsync();
                _sessions.TryRemove(key, out _);
            }

            // If creation throws, nothing is stored and the finally releases the gate, so the next
            // call tries again.
            session = await Session.CreateAsync(address.EndpointUrl, address.UseSecurity, cancellationToken);
            _sessions[key] = session;
            return session;
        }
        finally
        {
            gate.Release();
        }
    }
}
