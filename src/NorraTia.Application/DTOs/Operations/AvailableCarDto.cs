/*
 * Holds one car card's display data: its type, loaded and hazmat flags, current location,
 * destination, commodity, length in feet and weight in pounds. String members start as empty
 * strings rather than null, and the class has no logic.
 */
namespace NorraTia.Application.DTOs.Operations;

/// <summary>A car that is currently available.</summary>
public class AvailableCarDto
{
    public Guid CarCardId { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string AarCarType { get; set; } = string.Empty;
    public string CarTypeDescription { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    public bool IsHazmat { get; set; }
    public string CurrentLocation { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string Commodity { get; set; } = string.Empty;
    public decimal LengthFeet { get; set; }
    public int WeightLbs { get; set; }
}
