/*
 * Builds and parses the device-relative Modbus address text of tags. BuildAddress trims and
 * lower-cases area and encoding, checks them against the supported lists and the offset against 0
 * to 65535, and throws when a bit area meets a register encoding or the reverse. TryParseAddress
 * reads the same form back without throwing, accepting a leading slash and an area in any case;
 * with no encoding given it uses bool for coil and discrete-input and uint16 for the register
 * areas.
 */
using System.Globalization;

namespace DrareTor.Studio.Services;

/// <summary>
/// The device-relative Modbus address of a tag, <c>&lt;area&gt;/&lt;zero-based offset&gt;?encoding=&lt;encoding&gt;</c>,
/// which the compiler joins to the device's host, port and unit id
/// (<c>modbus-tcp://host:port/unit/&lt;area&gt;/&lt;offset&gt;?encoding=...</c>).
/// </summary>
public static class ModbusTagRangeGenerator
{
    /// <summary>The Modbus data areas, as they are written in an address.</summary>
    public static IReadOnlyList<string> SupportedAreas { get; } = ["coil", "discrete-input", "holding-register", "input-register"];

    /// <summary>The value encodings the runtime decodes.</summary>
    public static IReadOnlyList<string> SupportedEncodings { get; } = ["bool", "int16", "uint16", "int32-be", "uint32-be", "float32-be", "utf8"];

    /// <summary>Builds an address; throws <see cref="ArgumentException"/> naming what is wrong.</summary>
    public static string BuildAddress(string area, int offset, string encoding)
    {
        // A null area or encoding becomes empty and fails its list check, and the message quotes
        // the value as given, not the normalised one.
        var normalizedArea = (area ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedEncoding = (encoding ?? string.Empty).Trim().ToLowerInvariant();
        if (!SupportedAreas.Contains(normalizedArea))
            throw new ArgumentException($"Unknown Modbus area '{area}'; use {string.Join(", ", SupportedAreas)}.", nameof(area));
        if (offset is < 0 or > ushort.MaxValue)
            throw new ArgumentException($"Register offset {offset} is not a number from 0 to 65535.", nameof(offset));
        if (!SupportedEncodings.Contains(normalizedEncoding))
            throw new ArgumentException($"Unknown Modbus encoding '{encoding}'; use {string.Join(", ", SupportedEncodings)}.", nameof(encoding));
        // Bit areas need bool and register areas must not use it: coil with int16 and
        // holding-register with bool both throw, while coil with bool passes.
        if (IsBitArea(normalizedArea) != (normalizedEncoding == "bool"))
            throw new ArgumentException(IsBitArea(normalizedArea)
                ? $"The {normalizedArea} area holds bits and needs encoding 'bool'."
                : $"The {normalizedArea} area holds registers; 'bool' is only for coil and discrete-input.", nameof(encoding));
        // For example, " Coil ", 5 and "BOOL" give coil/5?encoding=bool.
        return $"{normalizedArea}/{offset.ToString(CultureInfo.InvariantCulture)}?encoding={normalizedEncoding}";
    }

    /// <summary>Reads an address back into its area, offset and encoding (the area's default when none is given).</summary>
    public static bool TryParseAddress(string? address, out string area, out int offset, out string encoding)
    {
        area = string.Empty;
        offset = 0;
        encoding = string.Empty;
        if (string.IsNullOrWhiteSpace(address))
            return false;

        // Dropping leading slashes lets /input-register/10 split into exactly two segments.
        var text = address.Trim().TrimStart('/');
        var queryStart = text.IndexOf('?');
        var path = queryStart < 0 ? text : text[..queryStart];
        var query = queryStart < 0 ? string.Empty : text[(queryStart + 1)..];
        var segments = path.Split('/');
        // NumberStyles.None refuses signs, spaces and separators, so -1 or +7 fail before the
        // 65535 check is reached.
        if (segments.Length != 2 || !SupportedAreas.Contains(segments[0].ToLowerInvariant())
            || !int.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedOffset)
            || parsedOffset > ushort.MaxValue)
            return false;

        var parsedArea = segments[0].ToLowerInvariant();
        var parsedEncoding = IsBitArea(parsedArea) ? "bool" : "uint16";
        // A later encoding pair overrides an earlier one; other keys and pairs without '=' are
        // skipped.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals("encoding", StringComparison.OrdinalIgnoreCase))
                parsedEncoding = parts[1].Trim().ToLowerInvariant();
        }
        if (!SupportedEncodings.Contains(parsedEncoding))
            return false;

        // The out values are only set here, so a false return leaves them empty and zero.
        area = parsedArea;
        offset = parsedOffset;
        encoding = parsedEncoding;
        return true;
    }

    private static bool IsBitArea(string area) => area is "coil" or "discrete-input";
}
