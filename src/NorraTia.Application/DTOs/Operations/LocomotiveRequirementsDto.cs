namespace NorraTia.Application.DTOs.Operations;

/// <summary>Motive power needed to move a given trailing tonnage.</summary>
public class LocomotiveRequirementsDto
{
    public decimal TrailingTonnage { get; set; }
    public decimal RequiredHorsepower { get; set; }
    public int MinimumUnits { get; set; }
    public int RecommendedUnits { get; set; }
    /// <summary>
    /// Multiplier applied for grade; its meaning depends on the producer.
    /// </summary>
    public decimal GradeFactor { get; set; }
    public int AverageLocoHorsepower { get; set; }
}
