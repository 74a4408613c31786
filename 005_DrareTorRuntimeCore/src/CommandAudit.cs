/*
 * Defines the vocabulary for auditing operator commands: what kind of command it was, which status
 * it reached and, for failures, a failure category. It also declares a sink interface that records
 * command stages, with one method per stage. BeginAsync may return a handle, and each of the other
 * methods reports one stage against a CommandContext: denial, dispatch, confirmation, rejection or
 * failure.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Runtime.Core;

public enum CommandKind
{
    TagWrite,
    HmiVariableWrite,
    Force,
    ReleaseForce,
    AlarmAcknowledge,
    HmiAction,
}

public enum CommandStatus
{
    Requested,
    Authorized,
    Dispatched,
    Confirmed,
    Rejected,
    Failed,
    TimedOut,
    Interrupted,
}

public enum CommandFailureKind
{
    None,
    NoDriver,
    Transport,
    Timeout,
    ReadbackMismatch,
    DeviceRefused,
    Cancelled,
}

/// <summary>
/// The result is nullable, so callers must cope with getting no handle back.
/// </summary>
public interface ICommandAuditSink
{
    Task<CommandAuditHandle?> BeginAsync(
        CommandContext context,
        string? requestedValue = null,
        string? detail = null,
        CancellationToken cancellationToken = default);

    Task AuthorizationDeniedAsync(
        CommandContext context,
        string reason,
        string? requestedValue = null,
        CancellationToken cancellationToken = default);

    Task DispatchedAsync(
        CommandContext context,
        string? engineeringValue = null,
        CancellationToken cancellationToken = default);

    Task ConfirmedAsync(
        CommandContext context,
        string? requestedValue = null,
        string? engineeringValue = null,
        string? writtenRaw = null,
        string? rawValue = null,
        string? rawHex = null,
        string? confirmedValue = null,
        TagQuality? quality = null,
        DateTimeOffset? deviceTimestampUtc = null,
        string? result = null,
        CancellationToken cancellationToken = default);

    Task RejectedAsync(
        CommandContext context,
        string error,
        string? requestedValue = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a failure category together with whichever requested, engineering, raw, readback and
    /// quality values were known at the time; every optional field defaults to null.
    /// </summary>
    Task FailedAsync(
        CommandContext context,
        CommandFailureKind failureKind,
        string error,
        string? requestedValue = null,
        string? engineeringValue = null,
        string? writtenRaw = null,
        string? rawValue = null,
        string? rawHex = null,
        string? confirmedValue = null,
        TagQuality? quality = null,
        DateTimeOffset? deviceTimestampUtc = null,
        CancellationToken cancellationToken = default);
}
