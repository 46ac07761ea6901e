/*
 * Materializes freight and passenger demand for one layout. After validating the command, it loads
 * the layout within the given organization and has the demand translation service compute the
 * layout's tier and monthly car ceiling. It then records that tier on the layout, runs freight and
 * then passenger materialization with the same date and era, and saves once. Both results fold
 * into one MaterializeDemandResult, and any thrown exception becomes a failure Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands.MaterializeDemandForLayout;

public class MaterializeDemandForLayoutCommandHandler : ICommandHandler<MaterializeDemandForLayoutCommand, Result<MaterializeDemandResult>>
{
    private readonly IDemandTranslationService _demandTranslation;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<MaterializeDemandForLayoutCommandHandler> _logger;

    public MaterializeDemandForLayoutCommandHandler(
        IDemandTranslationService demandTranslation,
        IApplicationDbContext context,
        ILogger<MaterializeDemandForLayoutCommandHandler> logger)
    {
        _demandTranslation = demandTranslation;
        _context = context;
        _logger = logger;
    }

    public async Task<Result<MaterializeDemandResult>> HandleAsync(
        MaterializeDemandForLayoutCommand command,
        CancellationToken cancellationToken = default)
    {
        // Only the layout id and era code are checked up front; an organization id that does not
        // own the layout surfaces later as the not-found failure.
        if (command.LayoutId == Guid.Empty)
            return Result<MaterializeDemandResult>.Failure("Layout ID is required");

        if (string.IsNullOrWhiteSpace(command.EraCode))
            return Result<MaterializeDemandResult>.Failure("Era code is required");

        try
        {
            // Matching on both ids means a layout belonging to another organization is reported
            // exactly like a missing one.
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == command.OrganizationId, cancellationToken);
            if (layout is null)
                return Result<MaterializeDemandResult>.Failure(
                    $"Layout {command.LayoutId} not found for organization {command.OrganizationId}");

            // Compute the layout's tier and monthly ceiling and record the tier on the layout
            // before materializing demand.
            var ceiling = await _demandTranslation.ComputeLayoutMonthlyThroughputAsync(
                command.LayoutId, cancellationToken);
            // The tier is set before demand is materialized, but it is written only by the
            // SaveChangesAsync call below, which never runs if either materialize call throws.
            layout.SetNodeTier(ceiling.Tier);

            var freightResult = await _demandTranslation.MaterializeFreightDemandAsync(
                command.LayoutId,
                command.GameDate,
                command.EraCode,
                cancellationToken);

            var passengerResult = await _demandTranslation.MaterializePassengerDemandAsync(
                command.LayoutId,
                command.GameDate,
                command.EraCode,
                cancellationToken);

            await _context.SaveChangesAsync(cancellationToken);

            // The result counts as soft-capped if either side reports it: freight capped and
            // passenger not still yields true.
            var softCapped = freightResult.SoftCapped || passengerResult.SoftCapped;
            var guidance = CombineGuidance(freightResult.Guidance, passengerResult.Guidance);

            // Tier and ceiling come from the throughput computation; the remaining counts come
            // from the two materialization results.
            var result = new MaterializeDemandResult(
                command.LayoutId,
                ceiling.Tier,
                ceiling.MonthlyCeilingCars,
                freightResult.ShipmentsCreated,
                freightResult.TotalCars,
                freightResult.TotalTonnes,
                passengerResult.TripsCreated,
                passengerResult.TotalRiders,
                softCapped,
                guidance);

            _logger.LogInformation(
                "Materialized demand for layout {LayoutId}: tier {Tier}, {Shipments} shipments ({Cars} cars), {Trips} passenger trips ({Riders} riders), softCapped={SoftCapped}",
                command.LayoutId, ceiling.Tier, freightResult.ShipmentsCreated, freightResult.TotalCars,
                passengerResult.TripsCreated, passengerResult.TotalRiders, softCapped);

            return Result<MaterializeDemandResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into a failure
            // carrying its message instead of propagating to the caller.
            _logger.LogError(ex, "Error materializing demand for layout {LayoutId}", command.LayoutId);
            return Result<MaterializeDemandResult>.Failure($"Failed to materialize demand: {ex.Message}");
        }
    }

    /// <summary>
    /// Joins two guidance texts with a space and drops a blank one: ("A", "") gives "A" and ("A",
    /// "B") gives "A B"; if both are blank, the passenger text is returned unchanged.
    /// </summary>
    private static string CombineGuidance(string freight, string passenger)
    {
        if (string.IsNullOrWhiteSpace(freight)) return passenger;
        if (string.IsNullOrWhiteSpace(passenger)) return freight;
        return $"{freight} {passenger}";
    }
}
