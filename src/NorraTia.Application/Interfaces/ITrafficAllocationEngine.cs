using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for opportunistic traffic allocation across customer simulations
/// Virtual railroads switch layouts and generate waybills to feed freight
/// </summary>
public interface ITrafficAllocationEngine
{
    /// <summary>
    /// Allocates daily traffic across all eligible customer layouts
    /// Uses opportunistic allocation strategy with capacity checks
    /// </summary>
    Task<TrafficAllocationResult> AllocateTrafficAsync(
        DailyTrafficSummary trafficSummary,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets eligible layouts for traffic allocation
    /// Filters by era alignment and freight unit availability
    /// </summary>
    Task<IReadOnlyList<LayoutAllocation>> GetEligibleLayoutsAsync(
        string eraCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates waybills for a specific layout
    /// </summary>
    Task<int> GenerateWaybillsForLayoutAsync(
        LayoutAllocation layoutAllocation,
        DateTime gameDate,
        CancellationToken cancellationToken = default);
}
