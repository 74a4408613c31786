/*
 * Turns one live source value into the value a node property should show. Evaluate checks the
 * source's quality first; a missing or unusable source goes to the binding's bad-quality policy.
 * Otherwise the binding mode picks a mapping helper, and a mode that yields nothing drops to
 * Fallback. Every mapped result except a Direct one passes through Typed, so boolean and numeric
 * targets receive booleans and doubles rather than configured text. The class keeps no state, and
 * each call depends only on its arguments.
 */
using System.Globalization;
using DrareTor.ProjectModel;

namespace DrareTor.Runtime.Core;

/// <summary>
/// Evaluates a dynamic property binding against its live source by the binding's <see cref="PropertyBindingMode"/>;
/// a source that is missing or not of usable quality follows the binding's <see cref="BadQualityPolicy"/>.
/// </summary>
public static class BindingEvaluator
{
    /// <param name="binding">The binding of one node property.</param>
    /// <param name="source">The live source, or null when it is unknown or may not be read.</param>
    /// <param name="currentValue">The property's designed value, used when nothing maps.</param>
    /// <param name="lastValue">The property's last shown value, kept by <see cref="BadQualityPolicy.KeepLast"/>.</param>
    public static BindingEvaluation Evaluate(PropertyBindingDefinition binding, BindingValue? source, object? currentValue, object? lastValue)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Quality is the only gate: a null source and one whose quality is neither Good nor
        // Uncertain are treated alike, so the mapping below never sees a Bad value.
        if (source is null || !IsUsable(source.Quality))
        {
            // KeepLast, Hide and AlarmStyle all carry lastValue and differ only in their flags;
            // any other policy shows the fallback, or the designed value when no fallback is set.
            return binding.BadQualityPolicy switch
            {
                BadQualityPolicy.KeepLast => new BindingEvaluation(lastValue),
                BadQualityPolicy.Hide => new BindingEvaluation(lastValue, Hide: true),
                BadQualityPolicy.AlarmStyle => new BindingEvaluation(lastValue, AlarmStyle: true),
                _ => new BindingEvaluation(Fallback(binding, currentValue))
            };
        }

        // Each arm yields null when it cannot map, and the return below turns that into the
        // fallback. BooleanMap with no output configured for the parsed state shows the boolean
        // itself. RangeMap takes the first rule whose inclusive bounds hold the number, and a
        // missing bound is open, so with rules [..10] and [5..] the value 7 matches the first.
        object? mapped = binding.Mode switch
        {
            PropertyBindingMode.Direct => source.Value,
            PropertyBindingMode.BooleanMap => PropertyBindingSemantics.TryParseBoolean(source.Value, out bool flag)
                ? (flag ? binding.TrueValue : binding.FalseValue) ?? (object)flag
                : null,
            PropertyBindingMode.RangeMap => PropertyBindingSemantics.TryParseFiniteNumber(source.Value, out double number)
                ? binding.RangeRules.FirstOrDefault(rule => (rule.Minimum is not { } minimum || number >= minimum)
                    && (rule.Maximum is not { } maximum || number <= maximum))?.Value
                : null,
            PropertyBindingMode.ValueMap or PropertyBindingMode.Configured =>
                binding.ValueRules.FirstOrDefault(rule => SameValue(rule.SourceValue, source.Value))?.Value,
            PropertyBindingMode.BitMaskMap => BitMask(binding, source.Value),
            PropertyBindingMode.Gradient => PropertyBindingSemantics.TryParseFiniteNumber(source.Value, out double level)
                ? Gradient(binding, level)
                : null,
            _ => null
        };

        // Direct values pass through untouched; mapped outputs are configured text and are
        // converted for the target by Typed.
        return new BindingEvaluation(mapped is null
            ? Fallback(binding, currentValue)
            : binding.Mode == PropertyBindingMode.Direct ? mapped : Typed(binding.TargetProperty, mapped));
    }

    /// <summary>
    /// Quality arrives as text and is matched against the enum names ignoring case, so 'good' and
    /// 'UNCERTAIN' both count as usable.
    /// </summary>
    private static bool IsUsable(string quality)
        => quality.Equals(nameof(TagQuality.Good), StringComparison.OrdinalIgnoreCase)
            || quality.Equals(nameof(TagQuality.Uncertain), StringComparison.OrdinalIgnoreCase);

    private static object? Fallback(PropertyBindingDefinition binding, object? currentValue)
        => binding.FallbackValue is null ? currentValue : Typed(binding.TargetProperty, binding.FallbackValue);

    /// <summary>A configured output is text; boolean and numeric targets receive it as a boolean or a number.</summary>
    private static object Typed(string target, object value)
    {
        // Boolean targets are tried before numeric ones; text that parses as neither, such as a
        // colour name, stays as it is.
        if (PropertyBindingSemantics.IsBooleanTarget(target) && PropertyBindingSemantics.TryParseBoolean(value, out bool flag))
            return flag;
        if (PropertyBindingSemantics.IsNumericTarget(target) && PropertyBindingSemantics.TryParseFiniteNumber(value, out double number))
            return number;
        return value;
    }

    /// <summary>
    /// The comparison follows the source's type. A null never matches, and a bool matches
    /// configured text that parses to the same flag. A non-string number is compared numerically,
    /// so the int 1 matches '1.0'. Strings are compared as trimmed, case-sensitive ordinal text, so
    /// the string '1' does not match '1.0'.
    /// </summary>
    private static bool SameValue(string configured, object? value)
    {
        if (value is null)
            return false;
        if (value is bool flag)
            return PropertyBindingSemantics.TryParseBoolean(configured, out bool expected) && expected == flag;
        if (value is not string && PropertyBindingSemantics.TryParseFiniteNumber(value, out double number))
            return PropertyBindingSemantics.TryParseFiniteNumber(configured, out double expected) && expected == number;
        return string.Equals(configured.Trim(), Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), StringComparison.Ordinal);
    }

    private static string? BitMask(PropertyBindingDefinition binding, object? value)
    {
        // Only whole, non-negative numbers that fit a ulong are tested; 3.5 or -1 maps nothing and
        // falls back.
        if (!PropertyBindingSemantics.TryParseFiniteNumber(value, out double number) || number < 0 || Math.Truncate(number) != number
            || number > ulong.MaxValue)
            return null;
        ulong bits = (ulong)number;
        // The highest Priority wins, and OrderByDescending is stable, so equal priorities keep
        // their configured order. With bits 0b0101 and mask 0b0100, AnySet and AllSet match, and
        // NoneSet and Exact do not.
        return binding.BitMaskRules
            .OrderByDescending(rule => rule.Priority)
            .FirstOrDefault(rule => rule.MatchMode switch
            {
                BitMaskMatchMode.AnySet => (bits & rule.Mask) != 0,
                BitMaskMatchMode.AllSet => (bits & rule.Mask) == rule.Mask,
                BitMaskMatchMode.NoneSet => (bits & rule.Mask) == 0,
                BitMaskMatchMode.Exact => bits == rule.Mask,
                _ => false
            })?.Value;
    }

    /// <summary>Interpolates between the two gradient colours (#RGB or #RRGGBB); other colours switch at the midpoint.</summary>
    private static string? Gradient(PropertyBindingDefinition binding, double level)
    {
        // The position is the level's fraction of the range, clamped to 0..1, and an empty or
        // inverted range pins it at 0, the start colour. With minimum 0, maximum 100, level 25,
        // start #000000 and end #FF0000, red is Math.Round(255 × 0.25) = 64, so the result is
        // #400000.
        double span = binding.GradientMaximum - binding.GradientMinimum;
        double position = span <= 0 ? 0 : Math.Clamp((level - binding.GradientMinimum) / span, 0, 1);
        if (!TryRgb(binding.GradientStart, out (int R, int G, int B) start) || !TryRgb(binding.GradientEnd, out (int R, int G, int B) end))
            return position < 0.5 ? binding.GradientStart : binding.GradientEnd;
        int Mix(int from, int to) => (int)Math.Round(from + ((to - from) * position));
        return $"#{Mix(start.R, end.R):X2}{Mix(start.G, end.G):X2}{Mix(start.B, end.B):X2}";
    }

    private static bool TryRgb(string? color, out (int R, int G, int B) rgb)
    {
        rgb = default;
        string text = color?.Trim().TrimStart('#') ?? string.Empty;
        // The colour must begin with '#' (leading spaces allowed) and carry exactly 3 or 6 hex
        // digits; each #RGB digit is multiplied by 17, so #F80 becomes (255, 136, 0).
        if (color?.TrimStart().StartsWith('#') != true || text.Length is not (3 or 6)
            || !int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value))
            return false;
        rgb = text.Length == 3
            ? (((value >> 8) & 0xF) * 17, ((value >> 4) & 0xF) * 17, (value & 0xF) * 17)
            : ((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        return true;
    }
}
