namespace DrareTor.Runtime.Core;

/// <summary>
/// Result of a successful write — caller uses it for audit / correlation only;
/// reply content of a successful FCs 0x05/0x06/0x0F/0x10 is just an echo.
/// </summary>
/// <param name="RequestPdu">Full PDU sent to the PLC (function code + data bytes), captured for the Diagnostics debug view.</param>
public sealed record ModbusWriteResult(byte[] RequestPdu)
{
    /// <summary>Hex dump of <see cref="RequestPdu"/> for the Diagnostics debug view.</summary>
    public string RequestHex => Convert.ToHexString(RequestPdu);
}
