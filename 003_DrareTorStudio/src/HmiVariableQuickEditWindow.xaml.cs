using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using DrareTor.Runtime.Core;

namespace DrareTor.Studio;

public sealed record HmiScreenOption(string Id, string DisplayName);

public sealed class ScreenNameDisplayConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (values.Length < 2
            || values[0] is not string id
            || string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        if (values[1] is not IEnumerable<HmiScreenOption> screens)
            return id;
        return screens.FirstOrDefault(screen => screen.Id == id)?.DisplayName ?? id;
    }

    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

public sealed class LocalVariableOnlineStateConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (values.Length >= 2
            && values[0] is string name
            && values[1] is IReadOnlyDictionary<string, RuntimeHmiVariableValue> values_
            && values_.TryGetValue(name, out var value))
        {
            return string.Equals(
                parameter as string,
                "Timestamp",
                StringComparison.Ordinal)
                ? value.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff")
                : value.DisplayValue;
        }

        return "—";
    }

    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}
