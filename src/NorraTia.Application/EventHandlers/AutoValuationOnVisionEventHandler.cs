using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Events.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.EventHandlers;

/// <summary>
/// Event handler that automatically performs a valuation when a RollingStock entity
/// is created from AI vision scanning with sufficient confidence.
/// This eliminates the need for manual valuation after vision-based field completion.
/// </summary>
public class AutoValuationOnVisionEventHandler : IDomainEventHandler<RollingStockCreatedFromVisionEvent>
{
    private readonly IValuationService _valuationService;
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AutoValuationOnVisionEventHandler> _logger;

    /// <summary>
    /// Minimum confidence threshold for automatic valuation (70% = 0.70).
    /// Items below this threshold may have unreliable specifications for accurate valuation.
    /// </summary>
    private static readonly decimal MinConfidenceForAutoValuation = 0.70m;

    public AutoValuationOnVisionEventHandler(
        IValuationService valuationService,
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AutoValuationOnVisionEventHandler> logger)
    {
        _valuationService = valuationService;
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task HandleAsync(RollingStockCreatedFromVisionEvent domainEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Processing auto-valuation for RollingStock {RollingStockId} created from vision (confidence: {Confidence}%)",
                domainEvent.RollingStockId,
                domainEvent.VisionConfidence * 100);

            // Check if confidence meets threshold for automatic valuation
            if (domainEvent.VisionConfidence < MinConfidenceForAutoValuation)
            {
                _logger.LogInformation(
                    "Skipping auto-valuation for RollingStock {RollingStockId} - confidence {Confidence}% below threshold {Threshold}%",
                    domainEvent.RollingStockId,
                    domainEvent.VisionConfidence * 100,
                    MinConfidenceForAutoValuation * 100);
                return;
            }

            // Set tenant context for the valuation operation
            _tenantService.SetCurrentTenant(domainEvent.OrganizationId);

            var value = await _valuationService.CalculateValueAsync(
                domainEvent.RollingStockId,
                cancellationToken);

            // A null value means no valuation could be made, and comparables are then not fetched
            // at all.
            if (value.HasValue)
            {
                _logger.LogInformation(
                    "Auto-valuation completed for RollingStock {RollingStockId}: ${Value:F2}",
                    domainEvent.RollingStockId,
                    value.Value);

                // Also get market comparables
                var comparables = await _valuationService.GetComparablesAsync(
                    domainEvent.RollingStockId,
                    cancellationToken);

                _logger.LogInformation(
                    "Found {ComparableCount} market comparables for RollingStock {RollingStockId}",
                    comparables.Count,
                    domainEvent.RollingStockId);
            }
            else
            {
                _logger.LogInformation(
                    "Auto-valuation could not determine value for RollingStock {RollingStockId} - insufficient market data",
                    domainEvent.RollingStockId);
            }
        }
        catch (Exception ex)
        {
            // Log the error but don't fail the overall operation
            // Auto-valuation is a best-effort enhancement and shouldn't block
            // the vision scan or item creation workflow
            _logger.LogWarning(ex,
                "Auto-valuation failed for RollingStock {RollingStockId}. Item was created successfully but valuation was not completed.",
                domainEvent.RollingStockId);
        }
    }
}
