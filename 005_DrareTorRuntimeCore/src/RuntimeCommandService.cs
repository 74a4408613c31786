/*
 * Runs operator writes to tags. Each request is first written to the context's audit sink, then
 * checked for Control permission on the tag, then prepared by the tag engine. A prepared write is
 * committed in-process for simulator tags or handed to the driver registered for the tag's
 * protocol. Outcomes are reported to the sink and, except on cancellation, stored back on the tag
 * engine through Record. A counter shared by concurrent calls tracks commands in flight.
 */
using System.Globalization;
using System.Threading;
using DrareTor.ProjectModel;
using DrareTor.Security;

namespace DrareTor.Runtime.Core;

public sealed class RuntimeCommandService
{
    private readonly TagEngine _tags;
    /// <summary>
    /// Keyed by each driver's Protocol; ToDictionary throws on two drivers with the same protocol,
    /// so construction fails on duplicates.
    /// </summary>
    private readonly IReadOnlyDictionary<TagProtocol, IRuntimeCommandDriver> _drivers;
    private readonly SecurityAuthorizer _authorizer;
    /// <summary>
    /// Changed only through Interlocked and read through Volatile so concurrent callers see a
    /// current count.
    /// </summary>
    private int _pendingCommands;
    public RuntimeCommandService(TagEngine tags, IEnumerable<IRuntimeCommandDriver> drivers, SecurityAuthorizer? authorizer = null)
    { _tags = tags; _drivers = drivers.ToDictionary(item => item.Protocol); _authorizer = authorizer ?? new SecurityAuthorizer(); }
    public int QueueLength => Volatile.Read(ref _pendingCommands);
    public async Task<TagWriteResult> WriteAsync(CommandContext context, object value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var tagId = context.ResourceId;
        // The request is recorded before the authorization decision and before any
        // effect; a command whose first audit entry cannot be persisted is rejected.
        var audit = await context.Sink.BeginAsync(context, Describe(value), cancellationToken: cancellationToken);
        // Nothing further runs on this path: no authorization, no counter change, no tag status,
        // and the result carries failure kind None.
        if (!audit.WriteAheadRecorded)
        {
            return TagWriteResult.Rejected(audit.WriteAheadFailure!, failureKind: CommandFailureKind.None);
        }
        try
        { _authorizer.Require(context.Actor, RuntimePermission.Control, SecurityResource.Tag(tagId)); }
        catch (SecurityDeniedException denied)
        {
            // The denial is audited and the SecurityDeniedException is rethrown rather than turned
            // into a result, so callers must handle it.
            await context.Sink.AuthorizationDeniedAsync(context, denied.Message, Describe(value), cancellationToken);
            throw;
        }
        // Incremented only after authorization, so QueueLength counts permitted commands; the
        // finally keeps it balanced even when WriteCoreAsync throws, as on cancellation.
        Interlocked.Increment(ref _pendingCommands);
        try
        {
            return await WriteCoreAsync(context, tagId, value, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _pendingCommands);
        }
    }

    private async Task<TagWriteResult> WriteCoreAsync(CommandContext context, string tagId, object value, CancellationToken cancellationToken)
    {
        var preparation = _tags.PrepareWrite(tagId, value);
        if (!preparation.Success)
        {
            await context.Sink.RejectedAsync(context, preparation.Error!, Describe(value), cancellationToken);
            // The requested value is recorded here, while the later branches record the prepared
            // engineering value.
            Record(tagId, false, context, value, preparation.Error!);
            return TagWriteResult.Rejected(preparation.Error!, preparation.ConversionFailure);
        }
        var engineering = Describe(preparation.EngineeringValue);
        TagWriteResult result;
        // Simulator tags never reach a driver: the engineering value is committed straight into
        // the tag engine, and the committed sample's display value and quality go into the
        // confirmation.
        if (preparation.Definition!.Protocol == TagProtocol.Simulator)
        {
            await context.Sink.DispatchedAsync(context, engineering, cancellationToken);
            var sample = _tags.CommitCommand(tagId, preparation.EngineeringValue);
            await context.Sink.ConfirmedAsync(context, Describe(value), engineering, null, null, null,
                sample.DisplayValue, sample.Quality, null, "Simulator tag: the Runtime value was committed; no device was involved.", cancellationToken);
            result = TagWriteResult.Accepted(sample);
        }
        else if (_drivers.TryGetValue(preparation.Definition.Protocol, out var driver))
        {
            await context.Sink.DispatchedAsync(context, engineering, cancellationToken);
            try { result = await driver.WriteAsync(preparation.Definition!, preparation.EngineeringValue, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Audited with CancellationToken.None so the failure entry is still written after
                // the caller's token has fired; the exception is rethrown and no tag status is
                // recorded.
                await context.Sink.FailedAsync(context, CommandFailureKind.Cancelled,
                    "The write was cancelled before the device answered.", Describe(value), engineering,
                    cancellationToken: CancellationToken.None);
                throw;
            }
            catch (Exception exception)
            {
                // Any other driver exception becomes a Transport rejection instead of propagating.
                await context.Sink.FailedAsync(context, CommandFailureKind.Transport, exception.Message,
                    Describe(value), engineering, cancellationToken: CancellationToken.None);
                result = TagWriteResult.Rejected(exception.Message, failureKind: CommandFailureKind.Transport);
                Record(tagId, false, context, preparation.EngineeringValue, exception.Message);
                return result;
            }
            result = await RecordDriverOutcomeAsync(context, value, engineering, result, cancellationToken);
        }
        else
        {
            await context.Sink.FailedAsync(context, CommandFailureKind.NoDriver,
                "No Runtime command driver is registered for this protocol.", Describe(value), engineering,
                cancellationToken: cancellationToken);
            result = TagWriteResult.Rejected("No Runtime command driver is registered for this protocol.", failureKind: CommandFailureKind.NoDriver);
            Record(tagId, false, context, preparation.EngineeringValue, result.Error!);
            return result;
        }
        // Reached only by the simulator path and by a driver that returned a result; a failed
        // result records its Error text.
        Record(tagId, result.Success, context, preparation.EngineeringValue, result.Success ? "Device confirmed the write." : result.Error!);
        return result;
    }

    private static async Task<TagWriteResult> RecordDriverOutcomeAsync(
        CommandContext context, object requestedValue, string? engineering, TagWriteResult result, CancellationToken cancellationToken)
    {
        var requested = Describe(requestedValue);
        if (result.Success)
        {
            await context.Sink.ConfirmedAsync(context, requested, engineering, result.WrittenRaw, result.RawValue,
                result.RawHex, result.Sample?.DisplayValue, result.Sample?.Quality, result.DeviceTimestampUtc,
                "Device accepted the write and the read-back matched.", cancellationToken);
            return result;
        }
        // A failed result whose FailureKind is None is reported as Transport and a null Error gets
        // a default message, but the result itself is returned unchanged.
        await context.Sink.FailedAsync(context,
            result.FailureKind == CommandFailureKind.None ? CommandFailureKind.Transport : result.FailureKind,
            result.Error ?? "The device refused the write.", requested, engineering, result.WrittenRaw,
            result.RawValue, result.RawHex, result.Sample?.DisplayValue, result.Sample?.Quality, result.DeviceTimestampUtc, cancellationToken);
        return result;
    }

    /// <summary>
    /// Formattable values use the invariant culture so audit text does not depend on machine
    /// settings, e.g. 12.5 stays "12.5" rather than "12,5"; null yields null.
    /// </summary>
    internal static string? Describe(object? value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
    /// <summary>
    /// Stamps the status with the current UTC time and the actor's audit name.
    /// </summary>
    private void Record(string tagId, bool success, CommandContext context, object? value, string message)
        => _tags.RecordWrite(tagId, new TagWriteStatus(success, DateTimeOffset.UtcNow, context.Actor.AuditName, value, message));
}
