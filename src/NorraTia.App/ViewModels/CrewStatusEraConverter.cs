/*
 * Converts a bound crew status and panel era into that era's status text for a multi-binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

public sealed class CrewStatusEraConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Status must be bound first and era second. If either is missing or of another type, or
        // fewer than two values arrive, the result is an empty string.
        if (values.Count < 2 || values[0] is not CrewStatus status || values[1] is not CrewPanelEra era)
            return string.Empty;
        return CrewEraLabels.StatusLabel(status, era);
    }
}
