namespace NorraTia.Application.DTOs;

using NorraTia.Domain.Entities;

/// <summary>
/// Data transfer object for Waybill
/// Represents a waybill for rail shipment with multi-stop route support
/// </summary>
public class WaybillDto
{
    public Guid Id { get; set; }
    public string WaybillNumber { get; set; } = string.Empty;
    public Guid LayoutId { get; set; }
    public Guid OriginIndustryId { get; set; }
    public string? OriginIndustryName { get; set; }
    public Guid DestinationIndustryId { get; set; }
    public string? DestinationIndustryName { get; set; }
    public Guid? AssignedRollingStockId { get; set; }
    public string? AssignedCarReportingMark { get; set; }
    public string? AssignedCarRoadNumber { get; set; }
    public string Commodity { get; set; } = string.Empty;
    public string? CommodityCode { get; set; }
    public decimal? WeightTons { get; set; }
    public string? CarRequirements { get; set; }

    /// <summary>
    /// Shipment priority (Express/Priority/Manifest/Local/Low)
    /// </summary>
    public WaybillPriority Priority { get; set; }
    /// <summary>
    /// Fixed label for each known priority; a value outside the listed cases falls back to the enum
    /// member's name, or to its number if undefined.
    /// </summary>
    public string PriorityDisplay
    {
        get
        {
            return Priority switch
            {
                WaybillPriority.Express => "Express",
                WaybillPriority.Priority => "Priority",
                WaybillPriority.Manifest => "Manifest",
                WaybillPriority.Local => "Local",
                WaybillPriority.Low => "Low",
                _ => Priority.ToString()
            };
        }
    }

    /// <summary>
    /// Routing instructions (e.g., "MUST SWITCH GRAIN ELEVATOR BY 14:00")
    /// </summary>
    public string? RoutingInstructions { get; set; }

    /// <summary>
    /// Special handling instructions (e.g., "HOT SHIPMENT - EXPEDITE", "TOP AND BOTTOM DOOR OPEN")
    /// </summary>
    public string? SpecialHandling { get; set; }

    public bool IsHazmat { get; set; }
    public string? HazmatClass { get; set; }
    public WaybillStatus Status { get; set; }
    /// <summary>
    /// Only InTransit gets a spaced label; other known statuses match their member names, and
    /// unknown values fall back to ToString.
    /// </summary>
    public string StatusDisplay
    {
        get
        {
            return Status switch
            {
                WaybillStatus.Pending => "Pending",
                WaybillStatus.Assigned => "Assigned",
                WaybillStatus.InTransit => "In Transit",
                WaybillStatus.Delivered => "Delivered",
                WaybillStatus.Completed => "Completed",
                WaybillStatus.Cancelled => "Cancelled",
                _ => Status.ToString()
            };
        }
    }
    public Guid? CreatedForSessionId { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Number of trips required to complete the waybill (1 = single trip, 2+ = multiple trips)
    /// </summary>
    public int TripCount { get; set; }

    /// <summary>
    /// Current trip number (e.g., 2 of 3 for "CHM 12305-2 of 3")
    /// </summary>
    public int CurrentTrip { get; set; }

    /// <summary>
    /// Associated car card ID (optional)
    /// </summary>
    public Guid? CarCardId { get; set; }

    /// <summary>
    /// Current step number in the route
    /// </summary>
    public int CurrentStepNumber { get; set; } = 1;

    /// <summary>
    /// Total number of steps in the route
    /// </summary>
    public int StepCount { get; set; } = 1;

    /// <summary>
    /// Route steps
    /// </summary>
    public List<WaybillStepDto> Steps { get; set; } = new();

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// DTO for WaybillStep
/// </summary>
public class WaybillStepDto
{
    public Guid Id { get; set; }
    public int StepNumber { get; set; }

    // Pickup
    public Guid? OriginIndustryId { get; set; }
    public string? OriginIndustryName { get; set; }

    // Delivery
    public Guid? DestinationIndustryId { get; set; }
    public string? DestinationIndustryName { get; set; }

    // Commodity
    public string? Commodity { get; set; }

    /// <summary>
    /// Whether cargo is loaded for this step
    /// </summary>
    public bool IsLoaded { get; set; } = true;

    public decimal? LoadedWeight { get; set; }

    // Routing
    public string? RouteVia { get; set; }
    public string? SpecialInstructions { get; set; }
}
