using System.Globalization;
using Avalonia.Data.Converters;

namespace NorraTia.App.Converters;

/// <summary>Shows the converter parameter (e.g. "—") in place of a null or blank value.</summary>
public sealed class NullToPlaceholderConverter : IValueConverter
{
    public static readonly NullToPlaceholderConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value?.ToString()) ? parameter : value.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
