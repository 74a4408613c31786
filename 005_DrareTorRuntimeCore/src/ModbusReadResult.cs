namespace DrareTor.Runtime.Core;

/// <summary>
/// Decoded value of a single successfully-read variable plus the raw bytes it came from.
/// <see cref="RawData"/> keeps the source registers/bits so the Diagnostics view can show the
/// exact wire contents when someone is chasing an off-by-one or a byte-order problem.
/// </summary>
/// <param name="Value">Decoded value (bool, short, ushort, int …) ready for the RTDB.</param>
/// <param name="RawData">The big-endian register/bit bytes the value was decoded from.</param>
/// <param name="TimestampUtc">When the read completed.</param>
public sealed record ModbusReadResult(object Value, byte[] RawData, DateTimeOffset TimestampUtc)
{
    /// <summary>Hex dump of <see cref="RawData"/> for the Diagnostics debug view.</summary>
    public string RawHex => Convert.ToHexString(RawData);

    /// <summary>
    /// Human-readable "AABB CCDD" grouping of <see cref="RawData"/> by word.
    /// Useful for operators who want to cross-check against a register table.
    /// </summary>
    public string RawWords => RawData.Length == 1
        ? ((RawData[0] & 0x01) != 0 ? "1" : "0")
        : string.Join(' ', Enumerable.Range(0, RawData.Length / 2).Select(i =>
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(RawData.AsSpan(i * 2, 2)).ToString("X4", System.Globalization.CultureInfo.InvariantCulture)));
}
