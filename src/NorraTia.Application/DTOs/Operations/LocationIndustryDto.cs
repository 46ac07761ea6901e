namespace NorraTia.Application.DTOs.Operations;

/// <summary>
/// An industry at a location in the location drill-down, with its spot capacity and the cars
/// spotted there now.
/// </summary>
public class LocationIndustryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IndustryType { get; set; } = string.Empty;
    public int SpotCapacity { get; set; }
    public int CurrentCarCount { get; set; }
    public bool IsActive { get; set; }
}
