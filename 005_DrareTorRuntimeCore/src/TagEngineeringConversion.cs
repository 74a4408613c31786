/*
 * Applies a tag's linear scaling between device and engineering values, then converts the result
 * to the tag's data type, returning an error text instead of throwing when that fails.
 */
using System.Globalization;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;

namespace DrareTor.Runtime.Core;

/// <summary>Device value to engineering value and back: engineering = raw × Scale + Offset, typed as the tag's data type.</summary>
internal static class TagEngineeringConversion
{
    public static bool TryToEngineering(RuntimeTagDescriptor tag, object? raw, out object? value, out string? error)
    {
        // A float is widened through its shortest invariant string, so 0.1f becomes 0.1 rather
        // than 0.100000001490116.
        object? input = raw is float single ? double.Parse(single.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : raw;
        if (IsScaled(tag) && input is not (null or bool or string))
        {
            input = Convert.ToDouble(input, CultureInfo.InvariantCulture) * tag.Scale + tag.Offset;
        }

        if (ValueConversionSemantics.TryConvert(input, tag.DataType, out value, out var failure))
        {
            error = null;
            return true;
        }

        error = $"The device value '{Convert.ToString(raw, CultureInfo.InvariantCulture)}' is not a {tag.DataType}: {failure!.Message}";
        return false;
    }

    public static object? ToRaw(RuntimeTagDescriptor tag, object? engineering) =>
        IsScaled(tag) && engineering is not (null or bool or string)
            ? (Convert.ToDouble(engineering, CultureInfo.InvariantCulture) - tag.Offset) / tag.Scale
            : engineering;

    /// <summary>
    /// Scale 1 with offset 0 is the identity, so such values keep their own type instead of
    /// becoming doubles.
    /// </summary>
    private static bool IsScaled(RuntimeTagDescriptor tag) => tag.Scale != 1 || tag.Offset != 0;
}
