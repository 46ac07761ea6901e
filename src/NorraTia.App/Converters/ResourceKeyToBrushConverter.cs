using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorraTia.App.Converters;

/// <summary>Looks a brush up by its resource key (e.g. "RspOk") in the running application's resources.</summary>
public sealed class ResourceKeyToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key
        && Avalonia.Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var resource)
            ? resource as IBrush
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
