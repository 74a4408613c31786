/*
 * Four case-insensitive name sets sort binding targets by value type, and IsSupportedTarget
 * accepts a name found in any of them. The parsers take binding outputs that arrive either as CLR
 * values or as JsonElement. Unwrap first flattens a JsonElement to bool, string, double or null,
 * so one switch handles both forms. Colour checking is by shape only: hex digit count, a
 * function-call pattern, or a short list of names.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DrareTor.ProjectModel;

/// <summary>
/// Which node properties a dynamic binding may target and how binding outputs are read.
/// Target names are the camel-case property names of the render node (fill, textColor, visible, ...).
/// </summary>
public static partial class PropertyBindingSemantics
{
    private static readonly HashSet<string> ColorTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        "fill", "stroke", "textColor", "blinkColor", "shadowColor", "thumbFill", "thumbStroke", "activeFill",
        "alarmColor", "warningColor", "normalColor", "noDataColor", "scaleColor", "needleColor", "onColor", "offColor"
    };

    private static readonly HashSet<string> BooleanTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        "visible", "enabled", "blink", "fillEnabled", "strokeEnabled", "fontBold", "fontItalic", "textUnderline"
    };

    private static readonly HashSet<string> NumericTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        "x", "y", "width", "height", "rotation", "scaleX", "scaleY", "opacity", "fillOpacity", "strokeOpacity",
        "strokeWidth", "textOpacity", "fontSize", "cornerRadius", "minimum", "maximum", "warningThreshold", "alarmThreshold"
    };

    private static readonly HashSet<string> TextTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        "text", "toolTip", "unit"
    };

    private static readonly HashSet<string> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        "transparent", "black", "white", "gray", "grey", "silver", "red", "maroon", "green", "lime", "blue",
        "navy", "yellow", "olive", "orange", "purple", "fuchsia", "aqua", "teal", "cyan", "magenta"
    };

    public static bool IsSupportedTarget(string? target)
        => !string.IsNullOrWhiteSpace(target)
            && (IsColorTarget(target) || IsBooleanTarget(target) || IsNumericTarget(target) || TextTargets.Contains(target));

    public static bool IsColorTarget(string? target) => target is not null && ColorTargets.Contains(target);

    public static bool IsBooleanTarget(string? target) => target is not null && BooleanTargets.Contains(target);

    public static bool IsNumericTarget(string? target) => target is not null && NumericTargets.Contains(target);

    /// <summary>Accepts #RGB, #RGBA, #RRGGBB, #AARRGGBB/#RRGGBBAA, rgb()/rgba()/hsl()/hsla() and basic CSS colour names.</summary>
    public static bool IsCssColor(string? value)
    {
        // Input is trimmed first, so " #fff " matches. "#12345" fails because hex needs exactly 3,
        // 4, 6 or 8 digits.
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return false;
        return HexColorPattern().IsMatch(text)
            || FunctionColorPattern().IsMatch(text)
            || NamedColors.Contains(text);
    }

    public static bool TryParseBoolean(object? value, out bool result)
    {
        // Strings accept "true"/"false" in any case, plus "1" and "0". Integers set result to
        // whether they are nonzero but succeed only for 0 or 1, so 5 leaves result true and
        // returns false.
        switch (Unwrap(value))
        {
            case bool boolean:
                result = boolean;
                return true;
            case string text:
                text = text.Trim();
                if (bool.TryParse(text, out result)) return true;
                if (text == "1") { result = true; return true; }
                if (text == "0") { result = false; return true; }
                result = false;
                return false;
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                // Converting through decimal keeps the full ulong range without overflow.
                var integer = Convert.ToDecimal(Unwrap(value), CultureInfo.InvariantCulture);
                result = integer != 0;
                return integer is 0 or 1;
            // Only a double that came from a JSON number is accepted; a CLR double, float or
            // decimal falls to default and fails. JSON 1 gives true, while 0.5 sets true but
            // returns false.
            case double number when value is JsonElement:
                result = number != 0;
                return number is 0 or 1;
            default:
                result = false;
                return false;
        }
    }

    public static bool TryParseFiniteNumber(object? value, out double result)
    {
        var unwrapped = Unwrap(value);
        switch (unwrapped)
        {
            // bool and char are IConvertible, so they are rejected before reaching that case.
            case null or bool or char:
                result = 0;
                return false;
            case string text:
                // Invariant Float style accepts "1e3" as 1000 but rejects "1,5". The finite check
                // turns away "NaN" and "Infinity".
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                    && double.IsFinite(result);
            case IConvertible convertible:
                try
                {
                    result = convertible.ToDouble(CultureInfo.InvariantCulture);
                    return double.IsFinite(result);
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    result = 0;
                    return false;
                }
            default:
                result = 0;
                return false;
        }
    }

    /// <summary>Parses a bit pattern written as a decimal, hexadecimal (0x) or binary (0b) unsigned integer.</summary>
    public static bool TryParseBitPattern(string? text, out ulong value)
    {
        value = 0;
        // Underscores are removed anywhere as digit separators, e.g. "0b1010_0001" gives 161 and
        // "0xFF_FF" gives 65535. Inner spaces survive, so "0x 1" fails.
        var trimmed = text?.Trim().Replace("_", string.Empty, StringComparison.Ordinal);
        if (string.IsNullOrEmpty(trimmed)) return false;
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return trimmed.Length > 2
                && ulong.TryParse(trimmed[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        if (trimmed.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        {
            var digits = trimmed[2..];
            // Digits are checked by hand because Convert.ToUInt64 throws rather than returning
            // false. The 64-digit cap keeps the value within ulong.
            if (digits.Length is 0 or > 64 || digits.Any(digit => digit is not ('0' or '1'))) return false;
            value = Convert.ToUInt64(digits, 2);
            return true;
        }
        // NumberStyles.None rejects signs, inner whitespace and group separators, so "-1" and
        // "1,000" fail. Values above ulong's range also fail.
        return ulong.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// JSON numbers become double, so integers beyond 2^53 lose precision. Null, objects and arrays
    /// become null, which every parser rejects.
    /// </summary>
    private static object? Unwrap(object? value) => value is JsonElement element
        ? element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetDouble(),
            _ => null
        }
        : value;

    [GeneratedRegex("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex HexColorPattern();

    /// <summary>
    /// The argument part is a character class, so it checks which characters appear, not the number
    /// or range of components.
    /// </summary>
    [GeneratedRegex(@"^(rgb|rgba|hsl|hsla)\(\s*[-+0-9.%\s,/degturn]+\)$", RegexOptions.IgnoreCase)]
    private static partial Regex FunctionColorPattern();
}
