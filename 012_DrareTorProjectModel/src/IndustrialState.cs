/*
 * Classifies raw signal values and text into the fixed set of industrial states, then turns each
 * state into colours, opacity, a blink flag and a token taken from a project style profile.
 * FromSignal and Parse are the entry points for raw input, and both fall back on the same alias
 * table. Resolve is the only place where colours are picked, so TokenOf, Rules and VisibilityRules
 * all get their output through it or through All. Rows built from All come out in its order, one
 * row per state.
 */
using System.Globalization;

namespace DrareTor.ProjectModel;

/// <summary>
/// Canonical calm process states.  The enum has no translated aliases: localisation
/// belongs in UI/documentation, not in stored state IDs or style table keys.
/// </summary>
public static class IndustrialStateStyles
{
    /// <summary>
    /// Fixed display order of the states. Rules and VisibilityRules emit one row per entry in this
    /// order, so adding a state here adds a row to every generated table.
    /// </summary>
    public static IReadOnlyList<IndustrialState> All { get; } =
    [
        IndustrialState.Unknown,
        IndustrialState.Normal,
        IndustrialState.Active,
        IndustrialState.Inactive,
        IndustrialState.Open,
        IndustrialState.Closed,
        IndustrialState.Opening,
        IndustrialState.Closing,
        IndustrialState.Warning,
        IndustrialState.Alarm,
        IndustrialState.Fault,
        IndustrialState.BadQuality,
        IndustrialState.Disabled
    ];

    /// <summary>
    /// English and Cyrillic aliases, searched front to back with the first match winning. Spellings
    /// with and without ё are separate entries because ordinal comparison treats the two letters as
    /// different. Multi-word aliases only match when they make up the whole trimmed text.
    /// </summary>
    private static readonly (string Word, IndustrialState State)[] Vocabulary =
    [
        ("unknown", IndustrialState.Unknown),       ("неизвестно", IndustrialState.Unknown),   ("nodata", IndustrialState.Unknown),  ("нет данных", IndustrialState.Unknown),
        ("normal", IndustrialState.Normal),         ("норма", IndustrialState.Normal),         ("нормально", IndustrialState.Normal),
        ("active", IndustrialState.Active),         ("активен", IndustrialState.Active),       ("активно", IndustrialState.Active),       ("running", IndustrialState.Active), ("run", IndustrialState.Active), ("on", IndustrialState.Active), ("включен", IndustrialState.Active), ("включён", IndustrialState.Active), ("работа", IndustrialState.Active),
        ("inactive", IndustrialState.Inactive),     ("неактивен", IndustrialState.Inactive),   ("stopped", IndustrialState.Inactive), ("stop", IndustrialState.Inactive), ("off", IndustrialState.Inactive), ("выключен", IndustrialState.Inactive), ("выключён", IndustrialState.Inactive), ("стоп", IndustrialState.Inactive),
        ("open", IndustrialState.Open),             ("открыт", IndustrialState.Open),          ("открыто", IndustrialState.Open),         ("opened", IndustrialState.Open),
        ("closed", IndustrialState.Closed),         ("закрыт", IndustrialState.Closed),        ("закрыто", IndustrialState.Closed),       ("close", IndustrialState.Closed),
        ("opening", IndustrialState.Opening),       ("открывается", IndustrialState.Opening),
        ("closing", IndustrialState.Closing),       ("закрывается", IndustrialState.Closing),
        ("warning", IndustrialState.Warning),       ("предупреждение", IndustrialState.Warning),
        ("alarm", IndustrialState.Alarm),           ("авария", IndustrialState.Alarm),
        ("fault", IndustrialState.Fault),           ("неисправность", IndustrialState.Fault),  ("error", IndustrialState.Fault), ("ошибка", IndustrialState.Fault),
        ("bad", IndustrialState.BadQuality),        ("badquality", IndustrialState.BadQuality),("плохое качество", IndustrialState.BadQuality),
        ("disabled", IndustrialState.Disabled),     ("отключен", IndustrialState.Disabled),    ("отключён", IndustrialState.Disabled),    ("выведен", IndustrialState.Disabled)
    ];

    /// <summary>Turns a skeleton/runtime value into a calm total state. Unknown is the safe default.</summary>
    public static IndustrialState FromSignal(object? raw)
    {
        // A null value becomes Unknown before any type test runs.
        if (raw is null) return IndustrialState.Unknown;
        switch (raw)
        {
            // A boolean maps directly: true gives Active and false gives Inactive.
            case bool active:
                return active ? IndustrialState.Active : IndustrialState.Inactive;
            // Every built-in numeric type goes through the shared finite-number helper. If the
            // helper rejects the value, the state is Unknown rather than Active.
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                if (!PropertyBindingSemantics.TryParseFiniteNumber(raw, out var numeric)) return IndustrialState.Unknown;
                // Only a magnitude at or below double.Epsilon counts as off, which in practice
                // means zero or negative zero. For example, 0 gives Inactive, while -3 and 0.001
                // both give Active.
                return Math.Abs(numeric) <= double.Epsilon ? IndustrialState.Inactive : IndustrialState.Active;
            default:
                // Any other object is turned into invariant-culture text and trimmed. An
                // IndustrialState value therefore arrives as its name, such as "Alarm", and is
                // matched later by the alias table.
                var text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
                if (string.IsNullOrEmpty(text)) return IndustrialState.Unknown;
                // Numeric text is tried before boolean text and aliases, so " 0 " gives Inactive
                // and "12" gives Active.
                if (PropertyBindingSemantics.TryParseFiniteNumber(text, out var parsedNumber))
                    return Math.Abs(parsedNumber) <= double.Epsilon ? IndustrialState.Inactive : IndustrialState.Active;
                // Boolean text comes second, so a word the boolean helper accepts never reaches
                // the alias table.
                if (PropertyBindingSemantics.TryParseBoolean(text, out var parsedBoolean))
                    return parsedBoolean ? IndustrialState.Active : IndustrialState.Inactive;
                // Case-insensitive ordinal match against the aliases. Text matching nothing ends
                // up as Unknown.
                foreach (var (word, state) in Vocabulary)
                    if (text.Equals(word, StringComparison.OrdinalIgnoreCase)) return state;
                return IndustrialState.Unknown;
        }
    }

    /// <summary>
    /// Unlike FromSignal, this does not read numbers or booleans as on or off. It returns null
    /// instead of Unknown when nothing matches, so callers can tell an unrecognised word apart from
    /// a real Unknown state.
    /// </summary>
    public static IndustrialState? Parse(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return null;
        var text = word.Trim();
        // Enum names are tried first, ignoring case, so "badquality" and "BadQuality" both resolve
        // without the alias table. Only when that fails are the aliases searched.
        if (Enum.TryParse<IndustrialState>(text, ignoreCase: true, out var state)) return state;
        foreach (var (alias, mapped) in Vocabulary)
            if (text.Equals(alias, StringComparison.OrdinalIgnoreCase)) return mapped;
        return null;
    }

    /// <summary>Resolves a total state into calm colour/shape semantics.  Transitions, Alarm and Fault request blinking.</summary>
    public static IndustrialStateStyle Resolve(IndustrialState state, ProjectStyleProfile? style)
    {
        // A null style falls back to a freshly built default profile, so the method always returns
        // a style.
        var profile = style ?? new ProjectStyleProfile();
        // Each arm fills Fill, Stroke, TextColor, Opacity, Blink and Token in that order. Token is
        // the name of the profile property that decides the look, for example "AlarmColor" for
        // Alarm and Fault. Disabled takes its opacity from DisabledOpacity and names that property
        // as its token. The discard arm covers Unknown and any value outside the named states.
        return state switch
        {
            IndustrialState.Normal
                => new(profile.SurfaceFill, profile.NormalColor, profile.TextColor, 1, false, nameof(profile.NormalColor)),
            IndustrialState.Active or IndustrialState.Open
                => new(profile.NormalColor, profile.NormalColor, profile.TextColor, 1, false, nameof(profile.NormalColor)),
            IndustrialState.Inactive or IndustrialState.Closed
                => new(profile.SurfaceFill, profile.LineColor, profile.TextColor, 1, false, nameof(profile.LineColor)),
            IndustrialState.Opening or IndustrialState.Closing
                => new(profile.WarningColor, profile.WarningColor, profile.TextColor, 1, true, nameof(profile.WarningColor)),
            IndustrialState.Warning
                => new(profile.WarningColor, profile.WarningColor, profile.TextColor, 1, false, nameof(profile.WarningColor)),
            IndustrialState.Alarm or IndustrialState.Fault
                => new(profile.AlarmColor, profile.AlarmColor, profile.TextColor, 1, true, nameof(profile.AlarmColor)),
            IndustrialState.BadQuality
                => new(profile.SurfaceFill, profile.BadQualityColor, profile.BadQualityColor, 1, false, nameof(profile.BadQualityColor)),
            IndustrialState.Disabled
                => new(profile.SurfaceFill, profile.BadQualityColor, profile.BadQualityColor, profile.DisabledOpacity, false, nameof(profile.DisabledOpacity)),
            _ => new(profile.SurfaceFill, profile.BadQualityColor, profile.TextColor, 1, false, nameof(profile.BadQualityColor))
        };
    }

    /// <summary>
    /// Shortcut for the token alone, with the same null-profile fallback as Resolve.
    /// </summary>
    public static string TokenOf(IndustrialState state, ProjectStyleProfile? style) => Resolve(state, style).Token;

    /// <summary>Generates a value table for every total state.</summary>
    public static List<PropertyBindingValueRule> Rules(ProjectStyleProfile? style, Func<IndustrialStateStyle, string> value)
    {
        // The selector is required, but the style may be null.
        ArgumentNullException.ThrowIfNull(value);
        // Each row pairs a state name with whatever the selector picks from that state's resolved
        // style. For example, a selector that reads Fill yields an Alarm row holding the profile's
        // AlarmColor.
        return All.Select(state => new PropertyBindingValueRule { SourceValue = state.ToString(), Value = value(Resolve(state, style)) }).ToList();
    }

    /// <summary>
    /// Transparent derived visibility rules.  Designers can edit the returned rows afterwards;
    /// the catalogue does not hide an additional special visibility convention.
    /// </summary>
    public static List<PropertyBindingValueRule> VisibilityRules(string visibleWhen, string hiddenWhen, params IndustrialState[] hiddenStates)
    {
        // Calling with no states uses four defaults: Inactive, Closed, Unknown and Disabled.
        // Passing any state at all replaces the whole default set instead of adding to it.
        IndustrialState[] hidden = hiddenStates.Length == 0
            ? [IndustrialState.Inactive, IndustrialState.Closed, IndustrialState.Unknown, IndustrialState.Disabled]
            : hiddenStates;
        // For example, VisibilityRules("true", "false") gives "false" for Unknown and "true" for
        // Normal. Every state in All appears exactly once.
        return All.Select(state => new PropertyBindingValueRule { SourceValue = state.ToString(), Value = hidden.Contains(state) ? hiddenWhen : visibleWhen }).ToList();
    }
}

/// <summary>Resolved per-state presentation.  Arbitrary text remains possible through an explicit style rule.</summary>
public sealed record IndustrialStateStyle(string Fill, string Stroke, string TextColor, double Opacity, bool Blink, string Token);
