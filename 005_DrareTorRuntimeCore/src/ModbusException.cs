/*
 * Turns a Modbus exception response into an IOException whose message gives the exception and
 * function codes in hex, with a short description of the listed codes; any other code reads as
 * unknown.
 */
namespace DrareTor.Runtime.Core;

/// <summary>A Modbus exception response: the device answered, and refused the request.</summary>
internal sealed class ModbusException(byte functionCode, byte exceptionCode)
    : IOException($"Modbus exception {exceptionCode:X2} ({Describe(exceptionCode)}) for function 0x{functionCode:X2}.")
{
    private static string Describe(byte code) => code switch
    {
        1 => "illegal function",
        2 => "illegal data address",
        3 => "illegal data value",
        4 => "server device failure",
        6 => "server device busy",
        0x0A => "gateway path unavailable",
        0x0B => "gateway target failed to respond",
        _ => "unknown exception"
    };
}
