/*
 * Converts operator input, raw or wrapped in a JsonElement, into a bool, long, double or string
 * for a target variable type. Failure is reported as a value_type_mismatch record with a readable
 * message instead of an exception. Both public TryConvert overloads feed TryConvertCore, which
 * unwraps JSON first and then hands the value to one per-type converter. Each converter tries
 * typed values before parsing invariant-culture text. Converters reject NaN and infinity, and
 * integers also reject fractional or out-of-range values. ValueConversionException wraps a failure
 * for callers that want to throw.
 */
using System.Globalization;
using System.Text.Json;

namespace DrareTor.ProjectModel;

public static class ValueConversionSemantics
{
    /// <summary>
    /// Code put on every ValueConversionFailure that TryConvertCore creates.
    /// </summary>
    public const string TypeMismatchCode = "value_type_mismatch";

    /// <summary>
    /// Converts operator input into the concrete value carried by a writable
    /// UI component, not into its nominal metadata DataType domain.
    /// </summary>
    public static bool TryConvert(
        object? input,
        TagDataType targetType,
        out object? value,
        out ValueConversionFailure? failure)
        => TryConvertCore(input, targetType switch
        {
            TagDataType.Boolean => HmiVariableType.Boolean,
            TagDataType.Integer => HmiVariableType.Integer,
            TagDataType.Double => HmiVariableType.Double,
            _ => HmiVariableType.String
        }, out value, out failure);

    /// <summary>
    /// Converts operator input using the declared HMI variable value domain.
    /// </summary>
    public static bool TryConvert(
        object? input,
        HmiVariableType targetType,
        out object? value,
        out ValueConversionFailure? failure)
        => TryConvertCore(input, targetType, out value, out failure);

    /// <summary>
    /// Zero value per type: boxed false, 0L, 0d, or the empty string for String and any other type.
    /// These are the same CLR types the converters produce, long and double.
    /// </summary>
    public static object? DefaultValue(HmiVariableType targetType) => targetType switch
    {
        HmiVariableType.Boolean => false,
        HmiVariableType.Integer => 0L,
        HmiVariableType.Double => 0d,
        _ => string.Empty
    };

    /// <summary>
    /// Shared path of both TryConvert overloads: unwraps JSON, runs one converter, and builds the
    /// failure record only when that converter returns false.
    /// </summary>
    private static bool TryConvertCore(
        object? input,
        HmiVariableType targetType,
        out object? value,
        out ValueConversionFailure? failure)
    {
        // Unwrapping must come first so the converters see plain CLR values; a JsonElement would
        // otherwise reach the generic paths and mostly fail.
        input = UnwrapJson(input);
        // Each converter assigns value itself; an unrecognized HmiVariableType leaves value null
        // and fails.
        var converted = targetType switch
        {
            HmiVariableType.Boolean => TryBoolean(input, out value),
            HmiVariableType.Integer => TryInteger(input, out value),
            HmiVariableType.Double => TryDouble(input, out value),
            HmiVariableType.String => TryString(input, out value),
            _ => Set<object?>(null, out value, false)
        };
        // On failure value is null, because every failing converter path sets null.
        failure = converted
            ? null
            : new ValueConversionFailure(
                TypeMismatchCode,
                targetType,
                $"The entered value cannot be converted to {DisplayType(targetType)}.");
        return converted;
    }

    private static object? UnwrapJson(object? input)
    {
        if (input is not JsonElement element)
        {
            return input;
        }

        // JSON integers that fit become long, and other numbers become decimal when they fit, e.g.
        // 1.5 gives 1.5m. Only numbers outside decimal range fall back to double. JSON null
        // becomes null, and objects and arrays become their raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
            JsonValueKind.Number when element.TryGetDecimal(out var decimalNumber) => decimalNumber,
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Any finite nonzero number is true, so 0.5 and -2 give true and 0 gives false. NaN and
    /// infinity are not accepted as numbers and end up failing on the text path too.
    /// </summary>
    private static bool TryBoolean(object? input, out object? value)
    {
        if (input is bool boolean)
        {
            return Set<object?>(boolean, out value);
        }

        if (TryFiniteNumber(input, out var number))
        {
            return Set<object?>(Math.Abs(number) > double.Epsilon, out value);
        }

        // Null input gives null text, which both parsers reject. bool.TryParse ignores case, so
        // "TRUE" works. Numeric text such as "1" or "0.0", or a char like '1', then falls back to
        // the nonzero rule.
        var text = Convert.ToString(input, CultureInfo.InvariantCulture)?.Trim();
        if (bool.TryParse(text, out boolean))
        {
            return Set<object?>(boolean, out value);
        }

        return TryParseFiniteNumber(text, out number)
            ? Set<object?>(Math.Abs(number) > double.Epsilon, out value)
            : Set<object?>(null, out value, false);
    }

    /// <summary>
    /// Integers accept bools as 1 or 0, whole typed numbers, and text in decimal, 0x hex or 0b
    /// binary form.
    /// </summary>
    private static bool TryInteger(object? input, out object? value)
    {
        if (input is bool boolean)
        {
            return Set<object?>(boolean ? 1L : 0L, out value);
        }

        // Integral types that fit in long convert exactly without passing through double, which
        // cannot hold every long above 2^53.
        if (input is sbyte or byte or short or ushort or int or uint or long)
        {
            return Set<object?>(Convert.ToInt64(input, CultureInfo.InvariantCulture), out value);
        }

        // ulong is checked separately: a value above long.MaxValue fails instead of wrapping to a
        // negative number.
        if (input is ulong unsigned)
        {
            return unsigned <= long.MaxValue
                ? Set<object?>((long)unsigned, out value)
                : Set<object?>(null, out value, false);
        }

        // Float, double and decimal go through double and must be whole: 3.0 gives 3, and 3.5
        // fails.
        if (TryFiniteNumber(input, out var floating))
        {
            return TryIntegralNumber(floating, out value);
        }

        var text = Convert.ToString(input, CultureInfo.InvariantCulture)?.Trim();
        if (bool.TryParse(text, out var parsedBoolean))
        {
            return Set<object?>(parsedBoolean ? 1L : 0L, out value);
        }

        // Integer text is tried before float text so large values stay exact. "2e3" is not integer
        // syntax, so it reaches the float parse below and yields 2000.
        if (TryParseInteger(text, out var integer))
        {
            return Set<object?>(integer, out value);
        }

        return TryParseFiniteNumber(text, out floating)
            ? TryIntegralNumber(floating, out value)
            : Set<object?>(null, out value, false);
    }

    /// <summary>
    /// bool gives 1 or 0, typed finite numbers convert directly, and text such as "1.5e3" gives
    /// 1500.
    /// </summary>
    private static bool TryDouble(object? input, out object? value)
    {
        if (input is bool boolean)
        {
            return Set<object?>(boolean ? 1d : 0d, out value);
        }

        if (TryFiniteNumber(input, out var floating))
        {
            return Set<object?>(floating, out value);
        }

        var text = Convert.ToString(input, CultureInfo.InvariantCulture)?.Trim();
        if (bool.TryParse(text, out var parsedBoolean))
        {
            return Set<object?>(parsedBoolean ? 1d : 0d, out value);
        }

        return TryParseFiniteNumber(text, out floating)
            ? Set<object?>(floating, out value)
            : Set<object?>(null, out value, false);
    }

    /// <summary>
    /// Null fails rather than becoming an empty string, so a String target never receives null.
    /// </summary>
    private static bool TryString(object? input, out object? value)
    {
        if (input is null)
        {
            return Set<object?>(null, out value, false);
        }

        // bool is written in lowercase, "true" or "false", instead of .NET's True/False.
        // Formattable values use invariant culture, so 1.5 stays "1.5" under any locale.
        var text = input switch
        {
            bool boolean => boolean ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => input.ToString()
        };
        // A ToString override may return null, and that case fails too.
        return text is null
            ? Set<object?>(null, out value, false)
            : Set<object?>(text, out value);
    }

    /// <summary>
    /// Strings, chars and bools return false here so the callers handle them on their own text or
    /// bool paths.
    /// </summary>
    private static bool TryFiniteNumber(object? input, out double number)
    {
        try
        {
            if (input is null or string or char or bool)
            {
                number = 0;
                return false;
            }

            // Accepts any value Convert can turn into a finite double. Only the three listed
            // exception types are caught; any other exception propagates to the caller.
            number = Convert.ToDouble(input, CultureInfo.InvariantCulture);
            return double.IsFinite(number);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            number = 0;
            return false;
        }
    }

    /// <summary>
    /// NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an exponent
    /// but no thousands separator, so "1,000" fails. "NaN" parses but fails the finiteness check.
    /// </summary>
    private static bool TryParseFiniteNumber(string? text, out double number)
        => double.TryParse(
               text,
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out number)
           && double.IsFinite(number);

    /// <summary>
    /// Rejects values outside long range or with a fractional part, e.g. -7.0 gives -7L and 7.25
    /// fails.
    /// </summary>
    private static bool TryIntegralNumber(double number, out object? value)
    {
        if (number < long.MinValue || number > long.MaxValue ||
            Math.Truncate(number) != number)
        {
            return Set<object?>(null, out value, false);
        }

        return Set<object?>((long)number, out value);
    }

    private static bool TryParseInteger(string? text, out long value)
    {
        value = 0;
        // Empty or whitespace text fails at once, before any prefix check.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Callers have already trimmed the text. AllowHexSpecifier permits no sign, so "0xFF"
        // gives 255 and "0x-1" fails; values above long.MaxValue also fail.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return ulong.TryParse(
                       text[2..],
                       NumberStyles.AllowHexSpecifier,
                       CultureInfo.InvariantCulture,
                       out var hex) &&
                   hex <= long.MaxValue &&
                   Set<long>((long)hex, out value);
        }

        // Binary digits after 0b are read as base 2, e.g. "0b101" gives 5. Invalid digits make
        // Convert throw, and the catch turns that into false.
        if (text.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var binary = Convert.ToUInt64(text[2..], 2);
                if (binary > long.MaxValue)
                {
                    return false;
                }

                value = (long)binary;
                return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                return false;
            }
        }

        // Plain decimal text with an optional sign and surrounding whitespace; overflow returns
        // false rather than throwing.
        return long.TryParse(
            text,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Phrase used in the failure message, e.g. Double gives "The entered value cannot be converted
    /// to a number."
    /// </summary>
    private static string DisplayType(HmiVariableType type) => type switch
    {
        HmiVariableType.Boolean => "a logical value (true/false or 0/1)",
        HmiVariableType.Integer => "an integer (for example 0 or 1)",
        HmiVariableType.Double => "a number",
        _ => "text"
    };

    /// <summary>
    /// Assigns the out value and returns a result in one expression so the converters can stay as
    /// ternaries. The result defaults to true, and failing calls pass false with a null candidate.
    /// </summary>
    private static bool Set<T>(T candidate, out T value, bool result = true)
    {
        value = candidate;
        return result;
    }
}

/// <summary>
/// Describes one failed conversion; TryConvertCore builds every one with TypeMismatchCode and its
/// fixed message.
/// </summary>
public sealed record ValueConversionFailure(
    string Code,
    HmiVariableType ExpectedType,
    string Message);

/// <summary>
/// Lets a failure be thrown: Message comes from the failure, the full record stays on Failure, and
/// callers can catch it as an ArgumentException.
/// </summary>
public sealed class ValueConversionException : ArgumentException
{
    public ValueConversionException(ValueConversionFailure failure)
        : base(failure.Message)
    {
        Failure = failure;
    }

    public ValueConversionFailure Failure { get; }
}
