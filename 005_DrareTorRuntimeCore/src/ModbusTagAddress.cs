/*
 * Parses a modbus-tcp URI into an immutable address, then converts between a tag's value and the
 * bytes of its coils or registers. TryParse checks each part in turn and reports bad text by
 * returning false with a message. Decode and Encode rely on the fields it produced, and Count
 * fixes how many bits or registers a value spans. Register bytes pass through Reorder in both
 * directions, which undoes device byte and word order on read and applies it on write, so the
 * conversions in between work on big-endian data.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace DrareTor.Runtime.Core;

/// <summary>
/// A runtime Modbus address as the compiler writes it:
/// <c>modbus-tcp://host:port/unit/&lt;area&gt;/&lt;offset&gt;?encoding=...&amp;byteOrder=big|little&amp;wordOrder=high|low</c>.
/// </summary>
/// <param name="ByteSwap">Little byte order: the two bytes of each register are swapped.</param>
/// <param name="WordSwap">Low word order: a two-register value holds its low word first.</param>
/// <param name="Length">Registers a <c>utf8</c> value spans (query <c>length</c>, default 8).</param>
public sealed record ModbusTagAddress(
    string Host,
    int Port,
    byte UnitId,
    ModbusDataArea Area,
    ushort Offset,
    string Encoding,
    bool ByteSwap,
    bool WordSwap,
    int Length)
{
    /// <summary>
    /// Used when the query gives no length: 16 bytes of text.
    /// </summary>
    private const int DefaultTextRegisters = 8;

    public string Endpoint => $"{Host}:{Port}";

    public bool IsBit => Area is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput;

    /// <summary>Number of bits or registers the value spans.</summary>
    public int Count => Encoding switch
    {
        "int32-be" or "uint32-be" or "float32-be" => 2,
        "utf8" => Length,
        _ => 1,
    };

    public static bool TryParse(string? value, out ModbusTagAddress? address, out string? error)
    {
        address = null;
        // Uri.TryCreate rejects null and relative text, so a missing address fails here with the
        // usage message.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("modbus-tcp", StringComparison.OrdinalIgnoreCase))
        {
            error = "Expected a Modbus address in the form modbus-tcp://host:502/1/holding-register/0?encoding=uint16.";
            return false;
        }

        // The path must be exactly unit/area/offset; an extra or a missing segment fails.
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (segments.Length != 3)
        {
            error = "A Modbus address needs unit, area and offset: modbus-tcp://host:port/<unit>/<area>/<offset>.";
            return false;
        }

        // NumberStyles.None forbids signs and spaces, so '+1' is rejected, and parsing into a byte
        // keeps the unit within 0..255.
        if (!byte.TryParse(segments[0], NumberStyles.None, CultureInfo.InvariantCulture, out var unit))
        {
            error = $"Modbus unit id '{segments[0]}' is not a number from 0 to 255.";
            return false;
        }

        // Area names are matched ignoring case.
        ModbusDataArea? area = segments[1].ToLowerInvariant() switch
        {
            "coil" => ModbusDataArea.Coil,
            "discrete-input" => ModbusDataArea.DiscreteInput,
            "holding-register" => ModbusDataArea.HoldingRegister,
            "input-register" => ModbusDataArea.InputRegister,
            _ => null,
        };
        if (area is null)
        {
            error = $"Unknown Modbus area '{segments[1]}'; use coil, discrete-input, holding-register or input-register.";
            return false;
        }

        if (!ushort.TryParse(segments[2], NumberStyles.None, CultureInfo.InvariantCulture, out var offset))
        {
            error = $"Modbus offset '{segments[2]}' is not a number from 0 to 65535.";
            return false;
        }

        // Query keys and values are unescaped and lower-cased, so byteOrder=Little and
        // byteorder=little mean the same. A key without '=' maps to empty text, which then fails
        // the checks below. A repeated key makes ToDictionary throw an ArgumentException instead
        // of returning false.
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]).ToLowerInvariant(),
                pair => pair.Length == 2 ? Uri.UnescapeDataString(pair[1]).ToLowerInvariant() : string.Empty);
        var bit = area is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput;
        // Without an encoding, bit areas default to bool and register areas to uint16.
        var encoding = query.GetValueOrDefault("encoding") ?? (bit ? "bool" : "uint16");
        if (encoding is not ("bool" or "int16" or "uint16" or "int32-be" or "uint32-be" or "float32-be" or "utf8"))
        {
            error = $"Unknown Modbus encoding '{encoding}'; use bool, int16, uint16, int32-be, uint32-be, float32-be or utf8.";
            return false;
        }

        if (bit && encoding != "bool")
        {
            error = "coil and discrete-input addresses require encoding=bool.";
            return false;
        }

        var byteOrder = query.GetValueOrDefault("byteorder") ?? "big";
        var wordOrder = query.GetValueOrDefault("wordorder") ?? "high";
        if (byteOrder is not ("big" or "little") || wordOrder is not ("high" or "low"))
        {
            error = "byteOrder must be big or little, and wordOrder high or low.";
            return false;
        }

        var length = DefaultTextRegisters;
        // The length is parsed for every encoding, but only utf8 uses it through Count; it must
        // fit within one register block read.
        if (query.TryGetValue("length", out var lengthText) &&
            (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length is < 1 or > RuntimeProtocolSchedulerOptions.DefaultModbusRegisterBlockSize))
        {
            error = "length must be a number of registers from 1 to 125.";
            return false;
        }

        // Uri reports -1 for a missing port on this scheme, so both cases default to 502.
        address = new ModbusTagAddress(uri.Host, uri.IsDefaultPort || uri.Port < 0 ? 502 : uri.Port, unit, area.Value, offset,
            encoding, byteOrder == "little", wordOrder == "low", length);
        // This is checked after construction because Count depends on the encoding: offset 65535
        // with int32-be needs addresses 65535 and 65536, so it is rejected.
        if (offset + address.Count > 65536)
        {
            address = null;
            error = "The value runs past the last Modbus address 65535.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>Decodes the raw bits or registers (as sent by the device) into the value they hold.</summary>
    public ModbusReadResult Decode(byte[] raw, DateTimeOffset timestampUtc)
    {
        // A bit area holds one value, read from the first byte as true when non-zero.
        if (IsBit)
        {
            return new ModbusReadResult(raw[0] != 0, raw, timestampUtc);
        }

        // The registers are brought to big-endian first, so every reader below is a big-endian
        // one.
        var data = Reorder(raw);
        // Any encoding not listed above falls to utf8, whose text drops its trailing NUL padding.
        object value = Encoding switch
        {
            "bool" => BinaryPrimitives.ReadUInt16BigEndian(data) != 0,
            "int16" => BinaryPrimitives.ReadInt16BigEndian(data),
            "uint16" => BinaryPrimitives.ReadUInt16BigEndian(data),
            "int32-be" => BinaryPrimitives.ReadInt32BigEndian(data),
            "uint32-be" => BinaryPrimitives.ReadUInt32BigEndian(data),
            "float32-be" => BinaryPrimitives.ReadSingleBigEndian(data),
            _ => System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0'),
        };
        return new ModbusReadResult(value, raw, timestampUtc);
    }

    /// <summary>Encodes a raw value into the registers to send (bit areas: one byte, 0 or 1).</summary>
    public byte[] Encode(object raw)
    {
        if (IsBit)
        {
            // Any value Convert.ToBoolean accepts works here; unrecognised text throws
            // FormatException.
            return [(byte)(Convert.ToBoolean(raw, CultureInfo.InvariantCulture) ? 1 : 0)];
        }

        // The buffer starts zeroed, so shorter utf8 text is padded with NULs, which Decode trims.
        var data = new byte[Count * 2];
        switch (Encoding)
        {
            case "bool": BinaryPrimitives.WriteUInt16BigEndian(data, Convert.ToBoolean(raw, CultureInfo.InvariantCulture) ? (ushort)1 : (ushort)0); break;
            // Integers are rounded to the nearest whole number, with midpoints going to even (2.5
            // becomes 2). The casts are checked, so 70000 as int16 throws OverflowException rather
            // than wrapping.
            case "int16": BinaryPrimitives.WriteInt16BigEndian(data, checked((short)Whole(raw))); break;
            case "uint16": BinaryPrimitives.WriteUInt16BigEndian(data, checked((ushort)Whole(raw))); break;
            case "int32-be": BinaryPrimitives.WriteInt32BigEndian(data, checked((int)Whole(raw))); break;
            case "uint32-be": BinaryPrimitives.WriteUInt32BigEndian(data, checked((uint)Whole(raw))); break;
            // float32 has no range check; the double is simply narrowed to single precision.
            case "float32-be": BinaryPrimitives.WriteSingleBigEndian(data, (float)Convert.ToDouble(raw, CultureInfo.InvariantCulture)); break;
            default:
                var text = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty);
                // Text is measured in UTF-8 bytes at two per register, so with the default length
                // of 8, a 17-byte text throws.
                if (text.Length > data.Length)
                {
                    throw new OverflowException($"The text needs {text.Length} bytes; the address holds {data.Length}.");
                }

                text.CopyTo(data, 0);
                break;
        }

        return Reorder(data);
    }

    private static long Whole(object raw) => checked((long)Math.Round(Convert.ToDouble(raw, CultureInfo.InvariantCulture)));

    /// <summary>Swaps bytes and words between the device's order and big-endian; the swap is its own inverse.</summary>
    private byte[] Reorder(byte[] raw)
    {
        // Working on a copy leaves the caller's buffer as it was, including the raw bytes Decode
        // stores in its result.
        var data = (byte[])raw.Clone();
        if (ByteSwap)
        {
            // Swaps each byte pair; an odd trailing byte is left in place.
            for (var i = 0; i + 1 < data.Length; i += 2)
            {
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
            }
        }

        // Words are swapped only in a four-byte buffer. With both swaps, device bytes 12 34 56 78
        // become 34 12 78 56 and then 78 56 34 12, and running Reorder again restores the
        // original.
        if (WordSwap && data.Length == 4)
        {
            data = [data[2], data[3], data[0], data[1]];
        }

        return data;
    }
}
