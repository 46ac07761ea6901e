namespace NorraTia.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;

// Maps a board tone string ("Good"/"Warning"/"Critical"/"Info") to its themed brush
// resource. The resource is fetched fresh against the application's current theme
// variant on every Convert call, falling back to white when it can't be resolved.
public sealed class ToneBrushConverter : IValueConverter
{
    public static readonly ToneBrushConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Unknown tones and non-string values both fall back to the neutral cream resource rather
        // than failing.
        string key = value is string tone ? tone switch
        {
            "Good" => "RspOk",
            "Warning" => "RspFix",
            "Critical" => "RspStop",
            "Info" => "RspAccent",
            _ => "RspCream",
        } : "RspCream";

        // With no running application, as in a design view, there is no resource tree to search.
        if (Avalonia.Application.Current is not { } application) { return Brushes.White; }
        // Looking up against the actual variant makes the same key give the light or dark brush.
        ThemeVariant variant = application.ActualThemeVariant ?? ThemeVariant.Default;
        // A key that resolves to a non-brush is treated like a missing key.
        return application.Resources.TryGetResource(key, variant, out object? resource) && resource is IBrush brush
            ? brush
            : Brushes.White;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
