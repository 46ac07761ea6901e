using System.Globalization;
using Avalonia.Data.Converters;

namespace NorraTia.App.Converters;

/// <summary>Shows a timestamp as railroad (24-hour) local time, e.g. "14:05".</summary>
public sealed class RailroadTimeConverter : IValueConverter
{
    /// <summary>
    /// A DateTime of unspecified kind is treated as UTC by ToLocalTime. Null and other types show a
    /// dash.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        DateTimeOffset time => time.ToLocalTime().ToString("HH:mm", culture),
        DateTime time => time.ToLocalTime().ToString("HH:mm", culture),
        _ => "—",
    };

    /// <summary>
    /// Display only; nothing is converted back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
