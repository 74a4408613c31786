// Stand-in for Opc.Ua.StatusCode / StatusCodes / ServiceResultException of the OPC Foundation .NET stack: the
// OPC UA status codes the stand-in client and server exchange, with their symbolic names.
namespace Opc.Ua;

/// <summary>
/// The public StatusCodes class defines many more codes; this stub holds these nine and names any
/// other code as 0x plus eight hex digits.
/// </summary>
public static class StatusCodes
{
    public const uint Good = 0;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadSecurityPolicyRejected = 0x80550000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadNotConnected = 0x808A0000;

    internal static string Name(uint code) => code switch
    {
        Good => nameof(Good),
        BadCommunicationError => nameof(BadCommunicationError),
        BadTimeout => nameof(BadTimeout),
        BadNodeIdInvalid => nameof(BadNodeIdInvalid),
        BadNodeIdUnknown => nameof(BadNodeIdUnknown),
        BadNotWritable => nameof(BadNotWritable),
        BadSecurityPolicyRejected => nameof(BadSecurityPolicyRejected),
        BadTypeMismatch => nameof(BadTypeMismatch),
        BadNotConnected => nameof(BadNotConnected),
        _ => $"0x{code:X8}",
    };
}

public readonly record struct StatusCode(uint Code)
{
    public static bool IsGood(StatusCode status) => (status.Code & 0xC0000000) == 0;

    public override string ToString() => StatusCodes.Name(Code);
}

public sealed class ServiceResultException(uint statusCode, string message) : Exception($"{StatusCodes.Name(statusCode)}: {message}")
{
    public StatusCode StatusCode { get; } = new(statusCode);
}
