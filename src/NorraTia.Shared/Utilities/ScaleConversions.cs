using NorraTia.Shared.Models;

namespace NorraTia.Shared.Utilities;

/// <summary>
/// Utilities for model railroad scale conversions and NMRA minimum radius calculations.
/// </summary>
public static class ScaleConversions
{
    /// <summary>
    /// NMRA minimum radius values by scale (in inches).
    /// </summary>
    private static readonly Dictionary<string, MinRadii> NmraMinRadii = new()
    {
        ["Z"] = new MinRadii(4.5, 7.0, 11.0),
        ["N"] = new MinRadii(8.875, 14.5, 21.5),
        ["TT"] = new MinRadii(12.0, 18.0, 28.0),
        ["HO"] = new MinRadii(16.5, 26.5, 40.0),
        ["S"] = new MinRadii(24.0, 36.0, 54.0),
        ["O"] = new MinRadii(31.0, 48.0, 72.0),
        ["G"] = new MinRadii(48.0, 72.0, 96.0)
    };

    /// <summary>
    /// Scale ratios (model : prototype) - number of prototype units per model unit.
    /// </summary>
    private static readonly Dictionary<string, double> ScaleRatios = new()
    {
        ["Z"] = 220.0,   // 1:220
        ["N"] = 160.0,   // 1:160
        ["TT"] = 120.0,  // 1:120
        ["HO"] = 87.0,   // 1:87
        ["S"] = 64.0,    // 1:64
        ["O"] = 48.0,    // 1:48
        ["G"] = 22.5,    // 1:22.5 (Large scale)
        ["1"] = 32.0,    // 1:32 (Large scale)
        ["PROTOTYPE"] = 1.0
    };

    /// <summary>
    /// Typical prototype minimum radius by operation type (in prototype feet).
    /// </summary>
    private static readonly Dictionary<string, double> PrototypeMinRadiiFeet = new()
    {
        ["Interchange"] = 288.0,      // Modern interchange standard
        ["Freight"] = 410.0,           // Typical freight operation
        ["FreightPreferred"] = 574.0,  // Preferred for freight
        ["Industrial"] = 460.0,        // Industrial sidings
        ["Mainline"] = 955.0,          // Modern mainline
        ["HighSpeed"] = 5730.0,        // High-speed rail
        ["Tramway"] = 82.0             // Streetcar/light rail
    };

    private const double InchesToMm = 25.4;

    /// <summary>
    /// Gets NMRA minimum radius for a scale and track class.
    /// </summary>
    /// <param name="scaleName">Scale name (Z, N, TT, HO, S, O, G)</param>
    /// <param name="trackClass">Mainline, Standard, or Branch</param>
    /// <returns>Minimum radius in inches</returns>
    public static double GetNmraMinRadiusInches(string scaleName, TrackClass trackClass = TrackClass.Mainline)
    {
        // Lookup is case-insensitive through ToUpperInvariant. A null scaleName throws here.
        if (!NmraMinRadii.TryGetValue(scaleName.ToUpperInvariant(), out var radii))
        {
            // Try to derive from scale ratio
            if (ScaleRatios.TryGetValue(scaleName.ToUpperInvariant(), out double ratio))
            {
                // HO is 87:1, calculate proportional minimum
                var ho = NmraMinRadii["HO"];
                double scaleFactor = ScaleRatios["HO"] / ratio;
                // Any track class other than Mainline or Branch uses the standard radius.
                return trackClass switch
                {
                    TrackClass.Mainline => ho.MainlineInches * scaleFactor,
                    TrackClass.Branch => ho.BranchLineInches * scaleFactor,
                    _ => ho.StandardInches * scaleFactor
                };
            }
            // Scales in neither table fall back to a fixed 18 inches.
            return 18.0;
        }

        return trackClass switch
        {
            TrackClass.Mainline => radii.MainlineInches,
            TrackClass.Branch => radii.BranchLineInches,
            _ => radii.StandardInches
        };
    }

    /// <summary>
    /// Gets NMRA minimum radius in display units.
    /// </summary>
    public static (double value, string unitLabel) GetNmraMinRadius(
        string scaleName,
        TrackClass trackClass,
        MeasurementUnit unit)
    {
        double inches = GetNmraMinRadiusInches(scaleName, trackClass);
        return ConvertAndFormat(inches, unit);
    }

    /// <summary>
    /// Gets prototype minimum radius in feet.
    /// </summary>
    public static double GetPrototypeMinRadiusFeet(string useCase = "Freight")
    {
        // An unknown use case returns the Freight value.
        return PrototypeMinRadiiFeet.GetValueOrDefault(useCase, 410.0);
    }

    /// <summary>
    /// Gets scale ratio (model:prototype).
    /// </summary>
    public static double GetScaleRatio(string scaleName)
    {
        // An unknown scale defaults to the HO ratio.
        return ScaleRatios.GetValueOrDefault(scaleName.ToUpperInvariant(), 87.0);
    }

    /// <summary>
    /// Converts inches to the specified measurement unit.
    /// </summary>
    public static double ConvertFromInches(double inches, MeasurementUnit unit)
    {
        return unit switch
        {
            MeasurementUnit.Inches => inches,
            MeasurementUnit.Feet => inches / 12.0,
            MeasurementUnit.Millimeters => inches * InchesToMm,
            MeasurementUnit.Centimeters => inches * InchesToMm / 10.0,
            MeasurementUnit.Meters => inches * InchesToMm / 1000.0,
            _ => inches
        };
    }

    /// <summary>
    /// Converts from the specified measurement unit to inches.
    /// </summary>
    public static double ConvertToInches(double value, MeasurementUnit unit)
    {
        return unit switch
        {
            MeasurementUnit.Inches => value,
            MeasurementUnit.Feet => value * 12.0,
            MeasurementUnit.Millimeters => value / InchesToMm,
            MeasurementUnit.Centimeters => value * 10.0 / InchesToMm,
            MeasurementUnit.Meters => value * 1000.0 / InchesToMm,
            _ => value
        };
    }

    /// <summary>
    /// Converts value and returns formatted string with unit suffix.
    /// </summary>
    public static (double value, string unitLabel) ConvertAndFormat(
        double inches,
        MeasurementUnit unit)
    {
        double converted = ConvertFromInches(inches, unit);
        // Decimal places vary by unit, so the label is a display value while the returned number
        // keeps full precision.
        string label = unit switch
        {
            MeasurementUnit.Inches => $"{converted:F1}\"",
            MeasurementUnit.Feet => $"{converted:F2}ft",
            MeasurementUnit.Millimeters => $"{converted:F0}mm",
            MeasurementUnit.Centimeters => $"{converted:F1}cm",
            MeasurementUnit.Meters => $"{converted:F3}m",
            _ => $"{converted:F1}\""
        };
        return (converted, label);
    }

    /// <summary>
    /// Formats a measurement in the specified unit with appropriate suffix.
    /// </summary>
    public static string FormatMeasurement(double valueInInches, MeasurementUnit unit)
    {
        return ConvertAndFormat(valueInInches, unit).unitLabel;
    }

    /// <summary>
    /// Calculates equivalent model radius from prototype radius.
    /// </summary>
    public static double PrototypeToModel(double prototypeFeet, double scaleRatio)
    {
        // 955 prototype feet in HO is 955 × 12 / 87 ≈ 131.7 model inches.
        double prototypeInches = prototypeFeet * 12.0;
        return prototypeInches / scaleRatio;
    }

    /// <summary>
    /// Calculates prototype radius from model radius in inches.
    /// </summary>
    public static double ModelToPrototype(double modelInches, double scaleRatio)
    {
        double prototypeInches = modelInches * scaleRatio;
        return prototypeInches / 12.0;
    }

    /// <summary>
    /// Converts pixels to inches at the specified scale.
    /// </summary>
    public static double PixelsToInches(double pixels, double pixelsPerInch)
    {
        return pixels / pixelsPerInch;
    }

    /// <summary>
    /// Converts inches to pixels at the specified scale.
    /// </summary>
    public static double InchesToPixels(double inches, double pixelsPerInch)
    {
        return inches * pixelsPerInch;
    }

    /// <summary>
    /// Minimum radius values for a scale (track class dependent).
    /// </summary>
    private sealed class MinRadii
    {
        public double BranchLineInches { get; }
        public double StandardInches { get; }
        public double MainlineInches { get; }

        public MinRadii(double branchLineInches, double standardInches, double mainlineInches)
        {
            BranchLineInches = branchLineInches;
            StandardInches = standardInches;
            MainlineInches = mainlineInches;
        }
    }
}
