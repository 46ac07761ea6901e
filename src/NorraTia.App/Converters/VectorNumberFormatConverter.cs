using System.Globalization;
using Avalonia.Data.Converters;

namespace NorraTia.App.Converters;

/// <summary>Formats a number with the format string given as the converter parameter (e.g. "N1"); no value shows "—".</summary>
public sealed class VectorNumberFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IFormattable number ? number.ToString(parameter as string, culture) : "—";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
