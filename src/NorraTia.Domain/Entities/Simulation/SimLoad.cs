/*
 * Tracks one freight shipment through a simulated era, from creation through transit and hub stops
 * to delivery or cancellation, with a history of load events. Create places the load at its origin
 * with status Created, position zero and hop 1. MarkInTransit must run before AdvancePosition will
 * move the load. ArriveAtHub parks the load at a hub, and MarkInTransit starts it moving again.
 * Delivery comes from AdvancePosition reaching the total distance or from MarkDelivered. The final
 * helpers estimate remaining travel from the average speed.
 */
using System.Text.Json;

namespace NorraTia.Domain.Entities.Simulation;

public class SimLoad
{
    public Guid Id { get; private set; }
    public int EraId { get; private set; }
    public virtual SimEra Era { get; private set; } = null!;
    public string WaybillNumber { get; private set; } = string.Empty;
    public string Commodity { get; private set; } = string.Empty;
    public string? CommodityCode { get; private set; }
    public decimal WeightTons { get; private set; }
    public int CarCount { get; private set; } = 1;
    public string OriginName { get; private set; } = string.Empty;
    public string OriginRegion { get; private set; } = string.Empty;
    public string DestinationName { get; private set; } = string.Empty;
    public string DestinationRegion { get; private set; } = string.Empty;
    public decimal TotalDistanceMiles { get; private set; }
    /// <summary>
    /// AdvancePosition caps this at TotalDistanceMiles, and MarkDelivered sets it to exactly that
    /// distance.
    /// </summary>
    public decimal CurrentPositionMiles { get; private set; }
    public string CurrentLocationName { get; private set; } = string.Empty;
    /// <summary>
    /// Starts at 1; ArriveAtHub never raises it past TotalHops.
    /// </summary>
    public int CurrentHop { get; private set; } = 1;
    public int TotalHops { get; private set; } = 1;
    public string? RouteHopsJson { get; private set; }
    public SimLoadStatus Status { get; private set; } = SimLoadStatus.Created;
    public int CreatedOnEpisode { get; private set; }
    /// <summary>
    /// Set only by MarkDelivered. AdvancePosition records delivery status and time but not the
    /// episode.
    /// </summary>
    public int? DeliveredOnEpisode { get; private set; }
    public SimLoadPriority Priority { get; private set; } = SimLoadPriority.Manifest;
    /// <summary>
    /// The default of 25 gives 600 miles per simulated day in GetDailyAdvanceDistance.
    /// </summary>
    public decimal AverageSpeedMph { get; private set; } = 25m;
    public Guid? OriginOrganizationId { get; private set; }
    public Guid? DestinationOrganizationId { get; private set; }
    public Guid? OriginLayoutId { get; private set; }
    public Guid? DestinationLayoutId { get; private set; }
    public bool IsHazmat { get; private set; }
    public string? SpecialHandling { get; private set; }
    public bool IsNpcOriginated { get; private set; } = true;
    public DateTime CreatedAt { get; private set; }
    public DateTime UpdatedAt { get; private set; }
    public DateTime? DeliveredAt { get; private set; }

    public virtual ICollection<SimLoadEvent> Events { get; private set; } = new List<SimLoadEvent>();

    private SimLoad() { }

    public static SimLoad Create(
        int eraId,
        string waybillNumber,
        string commodity,
        decimal weightTons,
        int carCount,
        string originName,
        string originRegion,
        string destinationName,
        string destinationRegion,
        decimal totalDistanceMiles,
        int totalHops,
        int createdOnEpisode,
        SimLoadPriority priority = SimLoadPriority.Manifest,
        bool isNpcOriginated = true)
    {
        return new SimLoad
        {
            Id = Guid.NewGuid(),
            EraId = eraId,
            WaybillNumber = waybillNumber,
            Commodity = commodity,
            WeightTons = weightTons,
            CarCount = carCount,
            OriginName = originName,
            OriginRegion = originRegion,
            DestinationName = destinationName,
            DestinationRegion = destinationRegion,
            TotalDistanceMiles = totalDistanceMiles,
            CurrentPositionMiles = 0,
            CurrentLocationName = originName,
            CurrentHop = 1,
            TotalHops = totalHops,
            Status = SimLoadStatus.Created,
            Priority = priority,
            CreatedOnEpisode = createdOnEpisode,
            IsNpcOriginated = isNpcOriginated,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void SetRouteDetails(string routeHopsJson, decimal averageSpeedMph)
    {
        RouteHopsJson = routeHopsJson;
        // Speeds below 1 are raised to 1, so 0 or a negative speed becomes 1 mph and the daily
        // advance stays at 24 miles or more.
        AverageSpeedMph = Math.Max(1m, averageSpeedMph);
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPlayerAssociations(Guid? originOrganizationId, Guid? originLayoutId, Guid? destinationOrganizationId, Guid? destinationLayoutId)
    {
        OriginOrganizationId = originOrganizationId;
        OriginLayoutId = originLayoutId;
        DestinationOrganizationId = destinationOrganizationId;
        DestinationLayoutId = destinationLayoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkInTransit()
    {
        // Only Created or AtHub loads start moving. Any other status is left as it is, and
        // UpdatedAt is not touched.
        if (Status == SimLoadStatus.Created || Status == SimLoadStatus.AtHub)
        {
            Status = SimLoadStatus.InTransit;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public bool AdvancePosition(decimal distanceMiles)
    {
        // A load that is not in transit does not move and reports false.
        if (Status != SimLoadStatus.InTransit)
            return false;

        // Overshoot is capped. For example, with a total of 1000 miles, a position of 900 and an
        // advance of 600, the position becomes 1000, which triggers delivery and a true result.
        CurrentPositionMiles = Math.Min(CurrentPositionMiles + distanceMiles, TotalDistanceMiles);
        UpdatedAt = DateTime.UtcNow;

        if (CurrentPositionMiles >= TotalDistanceMiles)
        {
            Status = SimLoadStatus.Delivered;
            CurrentLocationName = DestinationName;
            DeliveredAt = DateTime.UtcNow;
            return true;
        }

        return false;
    }

    public void ArriveAtHub(string hubName)
    {
        // Ignored once the final hop is reached: with TotalHops 3 the hop goes 1 to 2 to 3, and
        // later calls change nothing. Status becomes AtHub, so AdvancePosition does nothing until
        // MarkInTransit runs.
        if (CurrentHop < TotalHops)
        {
            CurrentHop++;
            CurrentLocationName = hubName;
            Status = SimLoadStatus.AtHub;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Unlike AdvancePosition, this applies from any status, including Cancelled, and snaps the
    /// position to the full distance.
    /// </summary>
    public void MarkDelivered(int deliveredOnEpisode)
    {
        Status = SimLoadStatus.Delivered;
        DeliveredOnEpisode = deliveredOnEpisode;
        DeliveredAt = DateTime.UtcNow;
        CurrentLocationName = DestinationName;
        CurrentPositionMiles = TotalDistanceMiles;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Applies from any status, including Delivered; the position and location are kept.
    /// </summary>
    public void Cancel()
    {
        Status = SimLoadStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSpecialHandling(bool isHazmat, string? specialHandling)
    {
        IsHazmat = isHazmat;
        SpecialHandling = specialHandling;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCommodityCode(string commodityCode)
    {
        CommodityCode = commodityCode;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCurrentLocation(string locationName)
    {
        CurrentLocationName = locationName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assumes the load moves continuously for 24 hours at AverageSpeedMph.
    /// </summary>
    public decimal GetDailyAdvanceDistance()
    {
        return AverageSpeedMph * 24m;
    }

    public decimal GetRemainingDistance()
    {
        // Floored at zero, so the result is never negative.
        return Math.Max(0, TotalDistanceMiles - CurrentPositionMiles);
    }

    /// <summary>
    /// Example: 1000 miles remaining at 25 mph gives 1000 / 600 = 1.67, rounded up to 2 days. When
    /// the daily advance is zero or less, it returns int.MaxValue instead of dividing.
    /// </summary>
    public int GetEstimatedDaysRemaining()
    {
        var dailyAdvance = GetDailyAdvanceDistance();
        if (dailyAdvance <= 0) return int.MaxValue;
        return (int)Math.Ceiling(GetRemainingDistance() / dailyAdvance);
    }
}
