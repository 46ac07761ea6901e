/*
 * Describes how a layout reaches the wider network. LayoutNetworkConnectionDto covers one
 * connection point: gateways, direction, staging, connecting railroads, regions served and
 * traffic. LayoutTrafficProfileDto covers layout-wide traffic counts, train limits, commodity
 * flags, capacities, era, shared-network state and performance ratings. Neither has logic; lists
 * start empty and PrimaryEra starts as "Modern".
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// Layout Network Connection DTO.
/// </summary>
public class LayoutNetworkConnectionDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public NetworkConnectionType ConnectionType { get; set; }
    public string? BlockId { get; set; }
    /// <summary>
    /// The primary gateway is non-null and starts empty, while the secondary one may be left null.
    /// </summary>
    public string PrimaryGateway { get; set; } = string.Empty;
    public string? SecondaryGateway { get; set; }
    public CardinalDirection Direction { get; set; }
    public int StagingTrackCount { get; set; }
    /// <summary>
    /// This is a per-connection limit, separate from the profile's layout-wide MaxTrainLengthCars.
    /// </summary>
    public int MaxTrainLengthCars { get; set; }

    /// <summary>
    /// Connected railroads who share this interchange.
    /// </summary>
    public List<string> ConnectingRailroads { get; set; } = new();
    public int TrainsPerDay { get; set; }
    public TrafficDirection TrafficFlow { get; set; }
    /// <summary>
    /// Starts as an empty list, like ConnectingRailroads, so readers can enumerate it without a
    /// null check.
    /// </summary>
    public List<string> ServesRegions { get; set; } = new();
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Layout Traffic Profile DTO.
/// </summary>
public class LayoutTrafficProfileDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }

    // Traffic Volume
    public int TypicalTrainCount { get; set; }
    public int FreightTrainCount { get; set; }
    public int PassengerTrainCount { get; set; }
    public int SwitcherCount { get; set; }

    // Train Characteristics
    public int TypicalTrainLengthCars { get; set; }
    public int MaxTrainLengthCars { get; set; }
    public int MinMainlineRadiusInches { get; set; }

    // Commodities Handled
    public bool HandlesIntermodal { get; set; }
    public bool HandlesManifest { get; set; }
    public bool HandlesBulkUnit { get; set; }
    public bool HandlesAutorack { get; set; }
    public bool HandlesTank { get; set; }
    public bool HandlesPassenger { get; set; }
    public bool HandlesCommuter { get; set; }
    public bool HandlesLocal { get; set; }

    // Capacity
    public int DailyCarCapacity { get; set; }
    public int DailyTrainCapacity { get; set; }
    public int YardCapacityCars { get; set; }
    public int IndustrySpotCount { get; set; }

    // Operational Pace
    public int TrainsPerSession { get; set; }
    public int TypicalSessionMinutes { get; set; }

    // Era Information
    public string PrimaryEra { get; set; } = "Modern";
    /// <summary>
    /// Both years are optional, and nothing here checks that the start year is not after the end
    /// year.
    /// </summary>
    public int? EraStartYear { get; set; }
    public int? EraEndYear { get; set; }
    public int? MaxCarLengthFeet { get; set; }

    /// <summary>
    /// These three fields record shared-network state and are set independently of one another.
    /// </summary>
    public bool IsConnectedToSharedNetwork { get; set; }
    public RailroadEra? SharedNetworkEra { get; set; }
    public DateTime? LastOnlineAt { get; set; }

    /// <summary>
    /// On-time performance (0-1 scale).
    /// </summary>
    public decimal OnTimePerformance { get; set; }

    /// <summary>
    /// Customer satisfaction rating (0-5 scale).
    /// </summary>
    public decimal CustomerSatisfaction { get; set; }

    // Job Statistics
    public int CarsHandledThisMonth { get; set; }
    /// <summary>
    /// Stored next to the monthly count rather than summed from it.
    /// </summary>
    public int TotalCarsHandledAllTime { get; set; }

    // Metadata
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
