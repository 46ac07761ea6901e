using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Value converters for the Yardmaster home screen — compiled-bindable statics so the XAML stays a
/// data-binding layer rather than a code-behind one: tone→colour and percentage→width are pure
/// presentation mapping, not business logic.
/// </summary>
public static class YardmasterConverters
{
    /// <summary>
    /// A new brush is allocated on every conversion; Color.Parse throws on a malformed hex string.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));

    /// <summary>
    /// Unlisted tones fall back to the neutral colour rather than failing.
    /// </summary>
    public static readonly IValueConverter KpiToneBrush = new FuncValueConverter<YardKpiTone, IBrush>(tone => tone switch
    {
        YardKpiTone.Good => Brush("#34D399"),
        YardKpiTone.Info => Brush("#2DD4BF"),
        YardKpiTone.Warning => Brush("#FBBF24"),
        YardKpiTone.Critical => Brush("#F87171"),
        _ => Brush("#FFF8EB"),
    });

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including null, gets the default
    /// colour.
    /// </summary>
    public static readonly IValueConverter OccupancyToneBrush = new FuncValueConverter<string, IBrush>(tone => tone switch
    {
        "full" => Brush("#F87171"),
        "filling" => Brush("#FBBF24"),
        _ => Brush("#34D399"),
    });

    public static readonly IValueConverter PriorityBrush = new FuncValueConverter<string, IBrush>(priority => priority switch
    {
        "Hot" => Brush("#F87171"),
        "Low" => Brush("#94A3B8"),
        _ => Brush("#2DD4BF"),
    });

    /// <summary>
    /// Anything other than exactly "Inbound" takes the second colour.
    /// </summary>
    public static readonly IValueConverter DirectionBrush = new FuncValueConverter<string, IBrush>(direction =>
        direction == "Inbound" ? Brush("#38BDF8") : Brush("#34D399"));

    /// <summary>0–100 percentage → 0.0–1.0 fraction, clamped — for a filled bar's Width.</summary>
    public static readonly IValueConverter UtilizationFraction = new FuncValueConverter<decimal, double>(pct =>
        (double)(Math.Clamp(pct, 0m, 100m)) / 100.0);

    /// <summary>Whether a collection has no items — for showing an explicit empty-state panel.</summary>
    public static readonly IValueConverter IsEmpty = new FuncValueConverter<int, bool>(count => count == 0);
}
