/*
 * Handles a single-item valuation request by asking the valuation service for a value and wrapping
 * the outcome in a ValuationResult. Every path returns a result rather than throwing. A value
 * gives success, a missing value gives a fixed insufficient-data message, and any exception is
 * logged and its message returned.
 */
using NorraTia.Application.Common;

using System;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Valuations;

public class CalculateValuationCommandHandler : ICommandHandler<CalculateValuationCommand, ValuationResult>
{
    private readonly IValuationService _valuationService;
    private readonly ILogger<CalculateValuationCommandHandler> _logger;

    public CalculateValuationCommandHandler(
        IValuationService valuationService,
        ILogger<CalculateValuationCommandHandler> logger)
    {
        _valuationService = valuationService;
        _logger = logger;
    }

    public async Task<ValuationResult> HandleAsync(CalculateValuationCommand command, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Calculating AI valuation for rolling stock {Id}", command.RollingStockId);

            var value = await _valuationService.CalculateValueAsync(command.RollingStockId, cancellationToken);

            // Only EstimatedValue and Source are filled on success. LowRange, HighRange and
            // Confidence are never set by this handler, so they stay null.
            if (value.HasValue)
            {
                // The template writes a literal dollar sign before the value formatted to two
                // decimals, so 1234.5 is logged as $1234.50.
                _logger.LogInformation("AI valuation complete for {Id}: ${Value:F2}", command.RollingStockId, value.Value);

                return new ValuationResult
                {
                    Success = true,
                    EstimatedValue = value.Value,
                    Source = "AI + eBay Market Data"
                };
            }

            _logger.LogWarning("AI valuation returned no result for {Id}", command.RollingStockId);
            return new ValuationResult
            {
                Success = false,
                ErrorMessage = "Unable to calculate valuation. Insufficient data."
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException, so a cancelled call
            // comes back as a failed result carrying the cancellation message.
            _logger.LogError(ex, "Error calculating valuation for {Id}", command.RollingStockId);
            return new ValuationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
