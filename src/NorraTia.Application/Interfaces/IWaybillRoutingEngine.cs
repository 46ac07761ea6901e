using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// North American rail freight routing engine.
/// Calculates realistic waybill routing through classification yards, intermodal hubs,
/// ports, and border gateways — prioritizing California PULL LOADS.
///
/// Interface Contract:
/// - Input: Origin region + destination region + commodity + load priority
/// - Output: Ordered list of SimRouteHop (stops) + estimated transit days + corridor segments
/// - California PULL LOAD preference: routes that PULL destination loads are preferred
///   over routes that return empties or come from non-preferred origins
/// </summary>
public interface IWaybillRoutingEngine
{
    /// <summary>
    /// Calculate the optimal route for a freight waybill.
    /// Returns ordered list of classification yard stops with AAR-specific details.
    /// </summary>
    /// <param name="originRegion">Region where the shipment begins</param>
    /// <param name="destinationRegion">Region where the shipment ends</param>
    /// <param name="commodity">Type of commodity (class I through IV, hazmat, exempt)</param>
    /// <param name="priority">Load priority (pull load, utilize sideshow, beat, milk run)</param>
    /// <param name="eraCode">Era code for corridor speed adjustment (TP-1880 through TP-2020)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<SimRoute> CalculateRouteAsync(
        SimTrafficRegion originRegion,
        SimTrafficRegion destinationRegion,
        SimCommodityType commodity,
        SimLoadPriority priority,
        string eraCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculate route using region codes (for API layer when passing codes, not enum).
    /// </summary>
    Task<SimRoute> CalculateRouteAsync(
        string originRegionCode,
        string destinationRegionCode,
        string commodityCode,
        SimLoadPriority priority,
        string eraCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get corridor speed limit for a route segment based on era, priority, and congestion.
    /// Speeds reflect era-realistic operating rules:
    /// - Pull Load: 30-70 mph (era-dependent)
    /// - Utilize Sideshow: 20-55 mph
    /// - Beat: 15-45 mph
    /// - Milk Run: 10-35 mph
    /// </summary>
    decimal GetCorridorSpeed(string eraCode, SimLoadPriority priority, string congestionLevel);

    /// <summary>
    /// Calculate estimated transit days based on route distance and corridor speed.
    /// </summary>
    int GetEstimatedTransitDays(decimal distanceMiles, decimal averageSpeedMph);
}
