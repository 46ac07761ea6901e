/*
 * Turns a string resource key into a brush for bindings by looking the key up in the running
 * application's resources under its current theme variant. A blank, missing or non-brush key falls
 * back to the RspCream resource. If there is no application, or the fallback also fails, it
 * returns white.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Resolves a resource key into a concrete Avalonia brush based on the active theme,
/// falling back to the RspCream brush and then to white.
/// </summary>
public sealed class BrushKeyConverter : IValueConverter
{
    public static readonly BrushKeyConverter Instance = new();
    private const string FallbackKey = "RspCream";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value as string;
        var application = Avalonia.Application.Current;
        if (application is null)
        {
            return Brushes.White;
        }

        // A null ActualThemeVariant falls back to ThemeVariant.Default, so the lookup still runs.
        var theme = application.ActualThemeVariant ?? ThemeVariant.Default;
        if (!string.IsNullOrWhiteSpace(key) &&
            application.Resources.TryGetResource(key, theme, out var exact) &&
            exact is IBrush exactBrush)
        {
            return exactBrush;
        }

        return application.Resources.TryGetResource(FallbackKey, theme, out var fallback) &&
               fallback is IBrush fallbackBrush
            ? fallbackBrush
            : Brushes.White;
    }

    /// <summary>
    /// The converter is one-way; any two-way binding that writes back through it throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
