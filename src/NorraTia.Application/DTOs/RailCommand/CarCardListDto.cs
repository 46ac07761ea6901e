using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// DTO for car card list/card display.
/// v11.7: Added waybill info for facing checks.
/// </summary>
public class CarCardListDto
{
    public Guid Id { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;

    // Car type info
    public string AarCarType { get; set; } = string.Empty;
    public string CarTypeDescription { get; set; } = string.Empty;

    // Home road
    public string HomeRoad { get; set; } = string.Empty;

    // Status
    public CarCardStatus Status { get; set; }
    /// <summary>
    /// Unknown is deliberately shown as "Inactive"; any enum value not listed falls back to its
    /// enum name.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        CarCardStatus.Active => "Active",
        CarCardStatus.InTransit => "In Transit",
        CarCardStatus.Spotted => "Spotted",
        CarCardStatus.InYard => "In Yard",
        CarCardStatus.SetOut => "Set Out",
        CarCardStatus.BadOrder => "Bad Order",
        CarCardStatus.Unknown => "Inactive",
        _ => Status.ToString()
    };

    // Location
    public string? CurrentLocationName { get; set; }
    public string? CurrentLocationDescription { get; set; }
    public string? AssignedTrainSymbol { get; set; }

    // Quick flags
    public bool IsForeign { get; set; }

    // v11.7: Total cycles for warning badge
    public int TotalCycles { get; set; }
    public DateTime? LastMovedAt { get; set; }

    // v11.7: Waybill info for facing checks
    public Guid? CurrentWaybillId { get; set; }
    public string? CurrentWaybillNumber { get; set; }
    public string? CurrentCargo { get; set; }
}
