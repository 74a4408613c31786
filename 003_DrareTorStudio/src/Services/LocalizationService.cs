using System.Globalization;
using System.Windows;

namespace DrareTor.Studio.Services;

/// <summary>
/// The Studio's interface strings. Each language has a string table (Resources/Strings.&lt;language&gt;.xaml);
/// <see cref="Apply"/> merges the chosen table into the application resources, so XAML can use the keys
/// as dynamic resources, and <see cref="Get(string)"/> reads them in code.
/// </summary>
public static class LocalizationService
{
    /// <summary>The language of the Studio's own string table; other languages fall back to it.</summary>
    public const string DefaultLanguage = "ru-RU";

    private static readonly string[] Languages = [DefaultLanguage];
    private static ResourceDictionary? _strings;

    /// <summary>The language of the string table in use.</summary>
    public static string CurrentLanguage { get; private set; } = DefaultLanguage;

    public static void Apply(string? language)
    {
        var selected = Languages.FirstOrDefault(candidate => string.Equals(candidate, language, StringComparison.OrdinalIgnoreCase))
            ?? DefaultLanguage;
        var strings = Load(selected);
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            if (_strings is not null) resources.MergedDictionaries.Remove(_strings);
            resources.MergedDictionaries.Add(strings);
        }

        _strings = strings;
        CurrentLanguage = selected;
        var culture = CultureInfo.GetCultureInfo(selected);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>The string under <paramref name="key"/>; the key itself when the table has none.</summary>
    public static string Get(string key)
    {
        _strings ??= Load(CurrentLanguage);
        return _strings.Contains(key) && _strings[key] is string text ? text : key;
    }

    /// <summary>The format string under <paramref name="key"/> filled with <paramref name="arguments"/>.</summary>
    public static string Get(string key, params object?[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);

    private static ResourceDictionary Load(string language) => new()
    {
        Source = new Uri($"/DrareTor.Studio;component/Resources/Strings.{language}.xaml", UriKind.Relative)
    };
}
