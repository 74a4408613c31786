using DrareTor.ProjectModel;
using DrareTor.Security;

namespace DrareTor.Runtime.Core;

/// <summary>Pins one approved project identity to runtime audit evidence.</summary>
public sealed record RuntimeAuditIdentity(
    string InstanceId,
    string? RuntimeVersion,
    string? ProjectId,
    string? PackageSha256,
    string? ProjectSchemaVersion);

/// <summary>
/// One immutable identity for a single attempt by a principal to change one resource.
/// A retry is a distinct operation id with the same correlation id.
/// </summary>
public sealed record CommandContext(
    string OperationId,
    CommandKind Kind,
    SecurityPrincipal Actor,
    string Client,
    string ResourceKind,
    string ResourceId,
    DateTimeOffset RequestedUtc,
    RuntimeAuditIdentity Identity,
    ICommandAuditSink Sink,
    string? CorrelationId = null,
    string? ParentOperationId = null,
    string? ResourceAddress = null)
{
    public const string OperationIdPrefix = "operation";
    public const int MaxResourceLength = 256;

    public string? ActorSessionId => Actor.SessionId;

    /// <summary>
    /// The stable <see cref="ResourceKind"/> for a kind of change. A force and its release
    /// are still changes to a tag, so they share its record with an ordinary write; what a
    /// record is filed under is that record's key, and <see cref="CommandKind"/> is what
    /// said why the change happened.
    /// </summary>
    public static string ResourceKindFor(CommandKind kind) => kind switch
    {
        CommandKind.TagWrite or CommandKind.Force or CommandKind.ReleaseForce => "tag",
        CommandKind.HmiVariableWrite => "hmi-variable",
        CommandKind.AlarmAcknowledge => "alarm",
        CommandKind.HmiAction => "action",
        _ => "unknown"
    };

    public static CommandContext Create(
        CommandKind kind,
        SecurityPrincipal actor,
        string resourceId,
        RuntimeAuditIdentity identity,
        ICommandAuditSink sink,
        string? correlationId = null,
        string? parentOperationId = null,
        DateTimeOffset? requestedUtc = null,
        string? resourceAddress = null)
    {
        string operationId = StableId.New(OperationIdPrefix);
        return new CommandContext(
            operationId,
            kind,
            actor ?? throw new ArgumentNullException(nameof(actor)),
            DescribeClient(actor),
            ResourceKindFor(kind),
            Bound(resourceId) ?? string.Empty,
            requestedUtc ?? DateTimeOffset.UtcNow,
            identity ?? throw new ArgumentNullException(nameof(identity)),
            sink ?? throw new ArgumentNullException(nameof(sink)),
            correlationId,
            parentOperationId,
            Bound(resourceAddress));
    }

    /// <summary>
    /// Recorded text is bounded and stripped of control characters. A resource name
    /// supplied by a client must never be able to make the audit record itself invalid,
    /// and an unbounded one could be used to grow the journal without limit.
    /// </summary>
    internal static string? Bound(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        string cleaned = value.Any(char.IsControl)
            ? new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim()
            : value.Trim();
        return cleaned.Length <= MaxResourceLength ? cleaned : cleaned[..MaxResourceLength];
    }

    /// <summary>
    /// The same context with its real field address. A handler can know the stable tag id
    /// while the service-level caller only supplies the identifier selected by the operator.
    /// </summary>
    public CommandContext WithResourceAddress(string? address) =>
        address is null || ResourceAddress is not null
            ? this
            : this with { ResourceAddress = Bound(address) };

    /// <summary>
    /// A context that shares this one's identity, correlation id and sink, for work that
    /// <i>this</i> operation caused rather than for a change of the resource.
    /// </summary>
    public CommandContext Derive(CommandKind kind, string resourceId, string? correlationId = null)
    {
        return Create(
            kind,
            Actor,
            resourceId,
            Identity,
            Sink,
            correlationId ?? CorrelationId ?? OperationId,
            parentOperationId: OperationId);
    }

    /// <summary>
    /// Where the request came from, without attributing it further than the wire can.
    /// </summary>
    public static string DescribeClient(SecurityPrincipal actor)
    {
        return actor.Method switch
        {
            SecurityAuthenticationMethod.Cookie => "hmi-session-cookie",
            SecurityAuthenticationMethod.Token => "api-session-token",
            SecurityAuthenticationMethod.LocalConsole => "local-console",
            SecurityAuthenticationMethod.ConsoleLink => "local-console-link",
            _ => "unknown",
        };
    }
}
