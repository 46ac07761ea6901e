/*
 * Bootstraps an operating session from a layout's inventory by passing the command's flags to the
 * inventory service and reshaping its counts into a result. The service does the creation work.
 * The handler only maps inputs, logs the created, skipped and waybill counts, and turns any
 * exception into a failure result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Handles session bootstrap from inventory.
/// Delegates to ICarCardInventoryService which contains all the real logic.
/// </summary>
public class BootstrapSessionCommandHandler : ICommandHandler<BootstrapSessionCommand, BootstrapSessionResult>
{
    private readonly ICarCardInventoryService _inventoryService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BootstrapSessionCommandHandler> _logger;

    public BootstrapSessionCommandHandler(
        ICarCardInventoryService inventoryService,
        IApplicationDbContext context,
        ILogger<BootstrapSessionCommandHandler> logger)
    {
        _inventoryService = inventoryService;
        _context = context;
        _logger = logger;
    }

    public async Task<BootstrapSessionResult> HandleAsync(
        BootstrapSessionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // SessionId, waybill generation, location randomizing and the freight-only filter
            // travel in the options object. The layout id is passed as a separate argument.
            var options = new SessionBootstrapOptions
            {
                SessionId = command.SessionId,
                GenerateInitialWaybills = command.GenerateInitialWaybills,
                RandomizeCarLocations = command.RandomizeCarLocations,
                FreightCarsOnly = command.FreightCarsOnly
            };

            var result = await _inventoryService.BootstrapSessionFromInventoryAsync(
                command.LayoutId,
                options,
                cancellationToken);

            _logger.LogInformation(
                "Bootstrap session completed for layout {LayoutId}: {Created} created, {Skipped} skipped, {Waybills} waybills",
                command.LayoutId, result.CarCardsCreated, result.CarCardsSkipped, result.WaybillsGenerated);

            // Any normal return from the service counts as success. Its Warnings list is passed
            // through as is, so warnings never change Success.
            return new BootstrapSessionResult
            {
                Success = true,
                CarCardsCreated = result.CarCardsCreated,
                CarCardsSkipped = result.CarCardsSkipped,
                WaybillsGenerated = result.WaybillsGenerated,
                CarsDistributed = result.CarsDistributed,
                Warnings = result.Warnings
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error bootstrapping session for layout {LayoutId}", command.LayoutId);
            // Exception details go only to the log. All counts stay at zero and Warnings stays an
            // empty list.
            return new BootstrapSessionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while bootstrapping the session from inventory"
            };
        }
    }
}
