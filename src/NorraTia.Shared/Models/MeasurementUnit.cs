namespace NorraTia.Shared.Models
{
    /// <summary>
    /// Only the enum order is defined here; the scale-specific members need a scale factor held
    /// outside this type.
    /// </summary>
    public enum MeasurementUnit
    {
        Inches,           // Default: Inches (Scale agnostic)
        Feet,             // Inches × 12 (Scale agnostic)
        Centimeters,      // Millimeters × 10 (Scale agnostic)
        Millimeters,      // Model scale millimeters (Scale agnostic)
        Meters,           // Millimeters × 1000 (Scale agnostic)
        ScaleFeet,        // Inches × Scale/12 (Scale specific)
        ScaleMeters       // Millimeters × Scale/1000 (Scale specific)
    }
}
