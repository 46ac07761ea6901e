namespace NorraTia.Application.Interfaces;

/// <summary>
/// Turns simulated demand into layout-scoped orders. The throughput ceiling is read-only, while the
/// two materialize methods work one game day at a time and are bounded by the layout's industry
/// capacity and the era's automobile penetration.
/// </summary>
public interface IDemandTranslationService
{
    /// <summary>
    /// Computes the conservative monthly throughput ceiling for a layout without mutating
    /// any order state. This is independent of math cache writes and can be called freely
    /// for pre-flight scoping surfaces (score cards, export prompts, validation banners).
    /// </summary>
    Task<MonthlyThroughputCeiling> ComputeLayoutMonthlyThroughputAsync(
        Guid layoutId, CancellationToken ct = default);

    /// <summary>
    /// Materializes freight orders from commodity demand for a single day, respecting
    /// the layout's industry infrastructure capacity and era automobile penetration.
    /// </summary>
    Task<FreightMaterializationResult> MaterializeFreightDemandAsync(
        Guid layoutId, DateTime gameDate, string eraCode, CancellationToken ct = default);

    /// <summary>
    /// Materializes passenger orders from ridership demand for a single day, scaled to
    /// the era's automobile penetration rate.
    /// </summary>
    Task<PassengerMaterializationResult> MaterializePassengerDemandAsync(
        Guid layoutId, DateTime gameDate, string eraCode, CancellationToken ct = default);
}
