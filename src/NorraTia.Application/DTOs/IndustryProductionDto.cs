/*
 * Carries one industry's output or intake of a single commodity and an industry-level rollup of
 * those flows. IndustryProductionDto derives its name, flow label, actual volume and carload count
 * from its own settable fields, so they track any change to those fields.
 * IndustryProductionSummaryDto splits flows into Produces and Consumes lists of CommodityFlowDto,
 * each starting empty.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// DTO for industry commodity production output.
/// </summary>
public class IndustryProductionDto
{
    public Guid Id { get; set; }
    public Guid LayoutIndustryId { get; set; }
    public string? IndustryName { get; set; }
    
    // Commodity production
    public CommodityType CommodityType { get; set; }
    /// <summary>
    /// Comes from the enum's ToString, so it yields the member name, or the number for a value with
    /// no defined member.
    /// </summary>
    public string CommodityName => CommodityType.ToString();
    
    // Production vs Consumption
    public bool IsProducer { get; set; }
    public string FlowType => IsProducer ? "Producer" : "Consumer";
    
    // Volume (per day)
    public decimal BaseVolumePerDay { get; set; }
    /// <summary>
    /// The three factors multiply BaseVolumePerDay only while IsActive is true: 100 × 1.2 × 0.9 ×
    /// 0.5 gives 54, and an inactive row gives 0 whatever the factors are.
    /// </summary>
    public decimal SeasonalMultiplier { get; set; }
    public decimal EconomicMultiplier { get; set; }
    public decimal HealthIndex { get; set; }
    
    // Calculated actual volume
    public decimal ActualVolumePerDay => 
        IsActive ? BaseVolumePerDay * SeasonalMultiplier * EconomicMultiplier * HealthIndex : 0;
    
    // Car conversion
    public decimal TonsPerCar { get; set; }
    /// <summary>
    /// Rounds up, so 54 / 20 = 2.7 becomes 3 cars. A TonsPerCar of zero or less returns 0 instead
    /// of dividing.
    /// </summary>
    public int CarloadsPerDay => 
        TonsPerCar > 0 ? (int)Math.Ceiling(ActualVolumePerDay / TonsPerCar) : 0;
    
    // Priority
    public int Priority { get; set; }
    
    // Status
    public bool IsActive { get; set; }
    
    // Metadata
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Summary of an industry's total production/consumption.
/// </summary>
public class IndustryProductionSummaryDto
{
    public Guid LayoutIndustryId { get; set; }
    public string IndustryName { get; set; } = string.Empty;
    
    // Producers
    public List<CommodityFlowDto> Produces { get; set; } = new();
    
    // Consumers  
    public List<CommodityFlowDto> Consumes { get; set; } = new();
    
    /// <summary>
    /// Stored, not summed from the lists, so whoever fills the summary must keep it consistent with
    /// them.
    /// </summary>
    public int TotalDailyCarloads { get; set; }
    public bool IsActive { get; set; }
}

public class CommodityFlowDto
{
    public CommodityType CommodityType { get; set; }
    public string CommodityName => CommodityType.ToString();
    public decimal VolumePerDay { get; set; }
    public int CarloadsPerDay { get; set; }
}
