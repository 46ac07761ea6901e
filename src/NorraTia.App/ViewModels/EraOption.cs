/*
 * Pairs a railroad era with a display label built from the era's name and its year range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Localization;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using Strings = NorraTia.App.Localization.Strings;

namespace NorraTia.App.ViewModels;

/// <summary>One selectable era (its product word + year range).</summary>
public sealed record EraOption(RailroadEra Era, string Label)
{
    /// <summary>
    /// Builds a label of the form "Era (range)", passing an en dash as the separator to
    /// GetYearRangeLabel.
    /// </summary>
    public static EraOption For(RailroadEra era) =>
        new(era, $"{era} ({era.GetYearRangeLabel("–")})");
}
