/*
 * Validates a bulk request to turn inventory items into car cards on a layout, passes the
 * deduplicated item ids to the inventory service, and copies the service's counts and per-item
 * errors into a flat result. Bad input, a failed or empty service result, and any exception each
 * yield Success false with one ErrorMessage. When the bulk call goes through, Success is true even
 * if some items failed; those failures are reported in FailedCount and Errors instead.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CreateCarCardsFromInventoryCommand : ICommand<CreateCarCardsFromInventoryResult>
{
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a request that never sets it fails the "at least one" check
    /// rather than reaching the service.
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();
}

public class CreateCarCardsFromInventoryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Filled from the service's reply, not from RollingStockIds.Count, and duplicates are removed
    /// before the call, so it can be smaller than the list the caller sent.
    /// </summary>
    public int TotalRequested { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Holds one entry per item the service could not convert. It can be non-empty while Success is
    /// true.
    /// </summary>
    public List<CreateCarCardsFromInventoryError> Errors { get; set; } = new();
}

public class CreateCarCardsFromInventoryError
{
    public Guid RollingStockId { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

public class CreateCarCardsFromInventoryCommandHandler : ICommandHandler<CreateCarCardsFromInventoryCommand, CreateCarCardsFromInventoryResult>
{
    private readonly ICarCardInventoryService _inventoryService;
    private readonly ILogger<CreateCarCardsFromInventoryCommandHandler> _logger;

    public CreateCarCardsFromInventoryCommandHandler(
        ICarCardInventoryService inventoryService,
        ILogger<CreateCarCardsFromInventoryCommandHandler> logger)
    {
        _inventoryService = inventoryService;
        _logger = logger;
    }

    public async Task<CreateCarCardsFromInventoryResult> HandleAsync(
        CreateCarCardsFromInventoryCommand command,
        CancellationToken cancellationToken = default)
    {
        // Both guards run before the service is called, so a missing layout or an empty selection
        // costs no service work.
        if (command.LayoutId == Guid.Empty)
        {
            return new CreateCarCardsFromInventoryResult
            {
                Success = false,
                ErrorMessage = "Layout is required"
            };
        }

        if (command.RollingStockIds.Count == 0)
        {
            return new CreateCarCardsFromInventoryResult
            {
                Success = false,
                ErrorMessage = "Select at least one inventory item"
            };
        }

        try
        {
            // Distinct drops repeated ids, so each item is sent once; for example [A, A, B] goes
            // to the service as A then B.
            var result = await _inventoryService.CreateCarCardsFromInventoryBulkAsync(
                command.RollingStockIds.Distinct(),
                command.LayoutId,
                cancellationToken);

            // A success flag with a null value is treated as a failure, because the counts below
            // need a value to read.
            if (!result.IsSuccess || result.Value == null)
            {
                return new CreateCarCardsFromInventoryResult
                {
                    Success = false,
                    ErrorMessage = result.Error ?? "Unable to create car cards from inventory"
                };
            }

            var value = result.Value;

            _logger.LogInformation(
                "Created {SuccessCount} car cards from {TotalRequested} inventory items for layout {LayoutId}",
                value.SuccessCount,
                value.TotalRequested,
                command.LayoutId);

            return new CreateCarCardsFromInventoryResult
            {
                Success = true,
                TotalRequested = value.TotalRequested,
                SuccessCount = value.SuccessCount,
                FailedCount = value.FailedCount,
                Errors = value.Errors
                    .Select(error => new CreateCarCardsFromInventoryError
                    {
                        RollingStockId = error.RollingStockId,
                        ErrorMessage = error.ErrorMessage
                    })
                    .ToList()
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one raised by cancellation, is logged with its details and
            // turned into a generic failure result instead of being rethrown.
            _logger.LogError(ex,
                "Error creating car cards from inventory for layout {LayoutId}",
                command.LayoutId);

            return new CreateCarCardsFromInventoryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating car cards from inventory"
            };
        }
    }
}
