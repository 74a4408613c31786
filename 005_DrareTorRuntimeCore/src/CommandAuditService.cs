/*
 * Records each step of a command's life in the runtime store and falls back to a JSON-lines file
 * when a store write throws. Callers begin with BeginAsync, whose handle decides whether the
 * operation may go ahead. They then report Dispatched and one terminal step such as Confirmed,
 * Rejected, Failed or TimedOut. Every step goes through AppendAsync into AppendRecordAsync, which
 * also writes a secondary index entry for terminal steps. ReplayFallbackAsync moves spooled steps
 * back into the store, and ReconcileAsync marks steps left without a terminal status as
 * Interrupted. Spooling and the trim after a partial replay share the fallback file under one
 * lock.
 */
using System.Text;
using System.Text.Json;

using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;

namespace DrareTor.Runtime.Core;

/// <summary>
/// Audit-before-effect with a deliberate fallback: when the durable audit cannot be written the operation is NOT silently
/// performed un-audited and the client hears nothing. The step is appended to a local fallback log that is read back on
/// the next successful start and replayed into the durable log, so it is never lost and never fake.
/// </summary>
public sealed class CommandAuditService : ICommandAuditSink
{
    /// <summary>
    /// Compact camel-case JSON, one record per line, is used both to write the fallback file and to
    /// read it back, so the two sides must keep matching or spooled lines will no longer parse.
    /// </summary>
    private static readonly JsonSerializerOptions FallbackJsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The single target for command steps and for the secondary audit index entries alike.
    /// </summary>
    private readonly SqliteRuntimeStore _store;
    /// <summary>
    /// A fixed file name inside the directory given at construction.
    /// </summary>
    private readonly string _fallbackPath;
    /// <summary>
    /// Serializes appends to the fallback file with the rewrite that follows a partial replay.
    /// </summary>
    private readonly object _fallbackSync = new();

    public CommandAuditService(SqliteRuntimeStore store, string fallbackDirectory)
    {
        // A null store or a blank directory throws before any directory is created.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackDirectory);
        _store = store;
        // The directory is created up front so a later spool only has to append; this call does
        // nothing when the directory already exists.
        Directory.CreateDirectory(fallbackDirectory);
        _fallbackPath = Path.Combine(fallbackDirectory, "command-audit-fallback.jsonl");
    }

    /// <summary>Raised (never thrown into the command path) when an audit step had to be written to the fallback log.</summary>
    public event Action<string>? Warning;

    /// <summary>
    /// Counts successful spools by this instance. It only ever increases and is reported in the
    /// stop marker.
    /// </summary>
    public int FallbackWrites { get; private set; }

    public string FallbackPath => _fallbackPath;

    /// <summary>
    /// The first durable step. Returns a handle that is not accepted when the audit could not be written at all — the caller must
    /// refuse the operation instead of performing an un-recorded effect. The requested value is recorded at this point, before
    /// any conversion, so a refused out-of-range or mistyped value is still on record.
    /// </summary>
    public async Task<CommandAuditHandle> BeginAsync(CommandContext context, string? requestedValue = null, string? detail = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // If this Requested step reaches neither the store nor the fallback file, the handle comes
        // back not accepted with a reason for the client, and no Authorized step is written.
        bool recorded = await AppendAsync(context, CommandStatus.Requested, requestedValue, detail: detail, cancellationToken: cancellationToken);
        if (!recorded)
            return new CommandAuditHandle(context.OperationId, false, "The operation could not be recorded, so it was not performed. Check the Runtime data directory.");

        // The result of this second append is not checked, so once Requested is on record the
        // handle is accepted.
        await AppendAsync(context, CommandStatus.Authorized, requestedValue, cancellationToken: cancellationToken);
        return new CommandAuditHandle(context.OperationId, true);
    }

    /// <summary>The engineering value after conversion, before anything is sent to the device.</summary>
    public Task DispatchedAsync(CommandContext context, string? engineeringValue = null, CancellationToken cancellationToken = default) =>
        AppendAsync(context, CommandStatus.Dispatched, engineeringValue: engineeringValue, cancellationToken: cancellationToken);

    /// <summary>The device confirmed. Only this state means "it worked".</summary>
    public Task ConfirmedAsync(CommandContext context, string? requestedValue = null, string? engineeringValue = null,
        string? writtenRaw = null, string? rawValue = null, string? rawHex = null, string? confirmedValue = null,
        TagQuality? quality = null, DateTimeOffset? deviceTimestampUtc = null, string? result = null,
        CancellationToken cancellationToken = default) =>
        AppendAsync(context, CommandStatus.Confirmed, requestedValue: requestedValue, engineeringValue: engineeringValue,
            writtenRaw: writtenRaw, rawValue: rawValue, rawHex: rawHex, confirmedValue: confirmedValue,
            quality: quality, deviceTimestampUtc: deviceTimestampUtc, result: result, cancellationToken: cancellationToken);

    /// <summary>
    /// Writes status Rejected with the error; unlike AuthorizationDeniedAsync it adds no detail.
    /// </summary>
    public Task RejectedAsync(CommandContext context, string error, string? requestedValue = null,
        CancellationToken cancellationToken = default) =>
        AppendAsync(context, CommandStatus.Rejected, requestedValue: requestedValue, error: error, cancellationToken: cancellationToken);

    /// <summary>
    /// A Timeout kind becomes status TimedOut and any other kind becomes Failed; the kind's name
    /// goes into Detail unless it is None. Example: Timeout with error "no reply" records TimedOut,
    /// Error "no reply", Detail "Timeout".
    /// </summary>
    public Task FailedAsync(CommandContext context, CommandFailureKind failureKind, string error, string? requestedValue = null,
        string? engineeringValue = null, string? writtenRaw = null, string? rawValue = null, string? rawHex = null,
        string? confirmedValue = null, TagQuality? quality = null, DateTimeOffset? deviceTimestampUtc = null,
        CancellationToken cancellationToken = default) =>
        AppendAsync(context, failureKind == CommandFailureKind.Timeout ? CommandStatus.TimedOut : CommandStatus.Failed,
            requestedValue: requestedValue, engineeringValue: engineeringValue, writtenRaw: writtenRaw, rawValue: rawValue,
            rawHex: rawHex, confirmedValue: confirmedValue, quality: quality, deviceTimestampUtc: deviceTimestampUtc,
            error: error, detail: failureKind == CommandFailureKind.None ? null : failureKind.ToString(), cancellationToken: cancellationToken);

    /// <summary>
    /// A <c>Requested</c>/<c>Authorized</c>/<c>Dispatched</c> record with no terminal status means the process died inside that operation. The new
    /// instance marks it <c>Interrupted</c> with the prior status, so the window is never silent.
    /// </summary>
    public Task InterruptedAsync(CommandAuditRecord unfinished, RuntimeAuditIdentity current, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(unfinished);
        // Copies the unfinished step's operation, actor, resource and values, but stamps this
        // instance's identity and the current time. RequestedValue falls back to EngineeringValue
        // when the old step had none, as with a Dispatched step, which carries only the converted
        // value.
        var record = new CommandAuditRecord(
            Sequence: 0, OperationId: unfinished.OperationId, TimestampUtc: DateTimeOffset.UtcNow,
            Status: CommandStatus.Interrupted, Kind: unfinished.Kind,
            ActorId: unfinished.ActorId, ActorName: unfinished.ActorName, ActorSessionId: unfinished.ActorSessionId,
            Client: unfinished.Client,
            ResourceKind: unfinished.ResourceKind, ResourceId: unfinished.ResourceId, CorrelationId: unfinished.CorrelationId,
            ParentOperationId: unfinished.ParentOperationId,
            RuntimeInstanceId: current.InstanceId, RuntimeVersion: current.RuntimeVersion,
            ProjectId: unfinished.ProjectId, ProjectSha256: unfinished.ProjectSha256,
            RequestedValue: unfinished.RequestedValue ?? unfinished.EngineeringValue, EngineeringValue: unfinished.EngineeringValue,
            RawValue: unfinished.RawValue, ConfirmedValue: unfinished.ConfirmedValue, Quality: unfinished.Quality,
            Result: null,
            Error: "The Runtime stopped before this operation reached a final status; the outcome is unknown.",
            Detail: $"Last recorded step was {unfinished.Status} at {unfinished.TimestampUtc:O} on instance {unfinished.RuntimeInstanceId}; reconciled by instance {current.InstanceId}.",
            ResourceAddress: unfinished.ResourceAddress, ProjectSchemaVersion: unfinished.ProjectSchemaVersion,
            WrittenRaw: unfinished.WrittenRaw, RawHex: unfinished.RawHex, DeviceTimestampUtc: unfinished.DeviceTimestampUtc);
        // Uses the same store-or-fallback path as every other step; Interrupted is terminal, so it
        // also gets an index entry.
        return AppendRecordAsync(record, cancellationToken);
    }

    /// <summary>Reconciles every interrupted operation left by a previous instance. Returns how many were marked.</summary>
    public async Task<int> ReconcileAsync(RuntimeAuditIdentity current, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The store query decides which records count as unfinished; each one is marked in turn,
        // in list order.
        IReadOnlyList<CommandAuditRecord> unfinished = await _store.ReadUnfinishedCommandsAsync(cancellationToken);
        foreach (CommandAuditRecord record in unfinished)
            await InterruptedAsync(record, current, cancellationToken);
        // Returns the number of records read; whether each Interrupted step was actually recorded
        // is not reflected in this count.
        return unfinished.Count;
    }

    /// <summary>Records a write that authorization refused. A refused operation must be visible, not silent.</summary>
    public Task AuthorizationDeniedAsync(CommandContext context, string reason, string? requestedValue = null,
        CancellationToken cancellationToken = default) =>
        AppendAsync(context, CommandStatus.Rejected, requestedValue: requestedValue, error: reason,
            detail: "Refused by authorization before dispatch.", cancellationToken: cancellationToken);

    /// <summary>
    /// Builds a step from the context's operation, actor, resource and runtime identity plus
    /// whichever values the caller passed; values not passed stay null.
    /// </summary>
    private Task<bool> AppendAsync(CommandContext context, CommandStatus status, string? requestedValue = null,
        string? engineeringValue = null, string? writtenRaw = null, string? rawValue = null, string? rawHex = null,
        string? confirmedValue = null, TagQuality? quality = null, DateTimeOffset? deviceTimestampUtc = null,
        string? result = null, string? error = null, string? detail = null, CancellationToken cancellationToken = default)
    {
        var record = new CommandAuditRecord(
            Sequence: 0, OperationId: context.OperationId, TimestampUtc: DateTimeOffset.UtcNow,
            Status: status, Kind: context.Kind,
            ActorId: context.Actor.UserId, ActorName: context.Actor.AuditName, ActorSessionId: context.ActorSessionId,
            Client: context.Client,
            ResourceKind: context.ResourceKind, ResourceId: context.ResourceId, CorrelationId: context.CorrelationId,
            ParentOperationId: context.ParentOperationId,
            RuntimeInstanceId: context.Identity.InstanceId, RuntimeVersion: context.Identity.RuntimeVersion,
            ProjectId: context.Identity.ProjectId, ProjectSha256: context.Identity.PackageSha256,
            RequestedValue: requestedValue, EngineeringValue: engineeringValue,
            RawValue: rawValue, ConfirmedValue: confirmedValue, Quality: quality,
            Result: result, Error: error, Detail: detail,
            ResourceAddress: context.ResourceAddress, ProjectSchemaVersion: context.Identity.ProjectSchemaVersion,
            WrittenRaw: writtenRaw, RawHex: rawHex, DeviceTimestampUtc: deviceTimestampUtc);
        return AppendRecordAsync(record, cancellationToken);
    }

    /// <summary>
    /// Returns true when the step reached the store or the fallback file, and false only when both
    /// failed.
    /// </summary>
    private async Task<bool> AppendRecordAsync(CommandAuditRecord record, CancellationToken cancellationToken)
    {
        // Cancellation is not caught, so a cancelled write propagates to the caller without being
        // spooled.
        try
        {
            await _store.AppendCommandAsync(record, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other store failure spools the step; the warning text tells apart a spooled step
            // and one that was lost.
            bool spooled = TryAppendFallback(record);
            Warning?.Invoke(spooled
                ? $"Command audit step {record.Status} for {record.OperationId} was written to the fallback log: {ex.Message}"
                : $"Command audit step {record.Status} for {record.OperationId} could not be recorded at all: {ex.Message}");
            // Only a step lost by both paths stops here; a spooled step carries on as if it had
            // been stored.
            if (!spooled)
                return false;
        }

        // Terminal steps also get an index entry, including steps that were only spooled; a
        // failure there never changes the result.
        if (IsTerminal(record.Status))
            await RecordLegacyIndexEntryAsync(record, cancellationToken);
        return true;
    }

    /// <summary>
    /// Five statuses end an operation. Any other status, such as Requested, Authorized or
    /// Dispatched, is an intermediate step and gets no index entry.
    /// </summary>
    public static bool IsTerminal(CommandStatus status) =>
        status is CommandStatus.Confirmed or CommandStatus.Rejected or CommandStatus.Failed
            or CommandStatus.TimedOut or CommandStatus.Interrupted;

    private async Task RecordLegacyIndexEntryAsync(CommandAuditRecord record, CancellationToken cancellationToken)
    {
        try
        {
            // The action is "Command" plus the status, e.g. CommandTimedOut, and the target is
            // kind and id joined by a colon. The message ends with the first non-null of Result,
            // Error or Detail. Example: Error "no reply" with Detail "Timeout" ends in "no reply".
            await _store.RecordAuditAsync(new AuditRecord(
                record.TimestampUtc, record.ActorName, $"Command{record.Status}",
                record.ResourceKind + ":" + record.ResourceId,
                $"operation={record.OperationId}; kind={record.Kind}; instance={record.RuntimeInstanceId}; " +
                (record.Result ?? record.Error ?? record.Detail ?? string.Empty)), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Secondary index only.
            Warning?.Invoke($"The audit log index entry for {record.OperationId} could not be written: {ex.Message}");
        }
    }

    /// <summary>
    /// Records the Runtime's own lifecycle. Without this a start and a planned stop are indistinguishable in the log, which
    /// defeats the purpose of this audit — knowing whether an operation happened under one instance or another.
    /// </summary>
    public async Task RecordInstanceStartAsync(RuntimeAuditIdentity identity, int interruptedOperations, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // A marker failure is reported through Warning and swallowed, so start-up does not depend
        // on the index being writable; cancellation still propagates.
        try
        {
            // The interrupted-operation count is written exactly as the caller passes it.
            await _store.RecordAuditAsync(new AuditRecord(
                DateTimeOffset.UtcNow, "runtime", "RuntimeStarted", identity.InstanceId,
                $"version={identity.RuntimeVersion}; project={identity.ProjectId}; schema={identity.ProjectSchemaVersion}; " +
                $"interruptedOperations={interruptedOperations}; forcesAreNotPersisted=true"), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Warning?.Invoke($"The Runtime start marker could not be written: {ex.Message}");
        }
    }

    public async Task RecordInstanceStopAsync(RuntimeAuditIdentity identity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        try
        {
            // A non-zero pendingAuditFallbackWrites means some steps of this run went to the
            // fallback file instead of the store.
            await _store.RecordAuditAsync(new AuditRecord(
                DateTimeOffset.UtcNow, "runtime", "RuntimeStopped", identity.InstanceId,
                $"version={identity.RuntimeVersion}; pendingAuditFallbackWrites={FallbackWrites}"), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Warning?.Invoke($"The Runtime stop marker could not be written: {ex.Message}");
        }
    }

    /// <summary>
    /// Replays any steps spooled while the durable store was unwritable back into it, in order, then retires the fallback
    /// file. Called once on the next successful start.
    /// </summary>
    public async Task<int> ReplayFallbackAsync(CancellationToken cancellationToken = default)
    {
        // With no fallback file there is nothing to replay, whether nothing was spooled or an
        // earlier full replay moved the file aside.
        if (!File.Exists(_fallbackPath))
            return 0;

        string[] lines;
        // A read failure returns 0 and leaves the file in place for the next attempt.
        try
        {
            lines = await File.ReadAllLinesAsync(_fallbackPath, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warning?.Invoke("The command audit fallback log could not be read: " + ex.Message);
            return 0;
        }

        int replayed = 0;
        int failed = 0;
        var kept = new List<string>();
        // Lines are replayed in file order, which is spool order, so the steps of one operation
        // reach the store in the order they were taken.
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Blank lines are skipped and are not kept in a trimmed file.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            CommandAuditRecord? record;
            // A line that fails to parse, or parses to null, counts as failed and is kept for
            // later, but the replay carries on past it.
            try { record = JsonSerializer.Deserialize<CommandAuditRecord>(line, FallbackJsonOptions); }
            catch (JsonException) { failed++; kept.Add(line); continue; }
            if (record is null) { failed++; kept.Add(line); continue; }

            try
            {
                await _store.AppendCommandAsync(record, cancellationToken);
                replayed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keep the unreplayed steps in the spool. A partial replay is reported, never treated as success.
                Warning?.Invoke($"Replaying the command audit fallback log stopped after {replayed} step(s): {ex.Message}");
                // The slice lines[i..] keeps the failing line and every line after it, placed
                // behind any unparsable lines kept earlier, so the original order is preserved.
                kept.AddRange(lines[i..]);
                failed++;
                break;
            }
        }

        // A full success archives the file under the .replayed suffix, overwriting any earlier
        // archive, so the next start finds no fallback file.
        if (failed == 0)
        {
            try { File.Move(_fallbackPath, _fallbackPath + ".replayed", overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Warning?.Invoke("The replayed command audit fallback log could not be archived: " + ex.Message);
            }
        }
        else if (replayed > 0)
        {
            try
            {
                // Takes the same lock as TryAppendFallback, so the rewrite and an append never run
                // at the same time.
                lock (_fallbackSync)
                    File.WriteAllLines(_fallbackPath, kept, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Warning?.Invoke("The command audit fallback log could not be trimmed after a partial replay: " + ex.Message);
            }
        }
        // Returns only the count stored in this call; failures show through Warning and the lines
        // left in the file.
        return replayed;
    }

    /// <summary>
    /// IO and access errors return false rather than throwing, so AppendRecordAsync can report the
    /// step as unrecorded; other exception types propagate.
    /// </summary>
    private bool TryAppendFallback(CommandAuditRecord record)
    {
        lock (_fallbackSync)
        {
            try
            {
                // Recreates the directory in case it was removed after construction.
                Directory.CreateDirectory(Path.GetDirectoryName(_fallbackPath)!);
                File.AppendAllText(_fallbackPath, JsonSerializer.Serialize(record, FallbackJsonOptions) + Environment.NewLine, Encoding.UTF8);
                // Counted inside the lock, and only after the line was written.
                FallbackWrites++;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

}

/// <summary>
/// Builds command contexts that all share the sink and runtime identity given at construction, so
/// callers supply only the kind, actor and resource.
/// </summary>
public sealed class CommandContextFactory
{
    private readonly ICommandAuditSink _sink;
    private readonly RuntimeAuditIdentity _identity;

    public CommandContextFactory(ICommandAuditSink sink, RuntimeAuditIdentity identity)
    {
        // Both dependencies are checked here so every context it builds has a non-null sink and
        // identity.
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    /// <summary>
    /// The two null arguments and an omitted requestedUtc are passed through unchanged to
    /// CommandContext.Create.
    /// </summary>
    public CommandContext For(CommandKind kind, DrareTor.Security.SecurityPrincipal actor, string resourceId,
        string? resourceAddress = null, DateTimeOffset? requestedUtc = null) =>
        CommandContext.Create(kind, actor, resourceId, _identity, _sink, null, null, requestedUtc, resourceAddress);
}
