using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Reference;

/// <summary>
/// Command to contribute a RollingStock item to the community reference catalog.
/// Supports both anonymous contribution (no sharing back) and opt-in contribution
/// (receive back verified community data).
/// </summary>
public record ContributeToReferenceCommand : ICommand<ContributeToReferenceResult>
{
    /// <summary>
    /// The RollingStock item to contribute.
    /// </summary>
    public required Guid RollingStockId { get; init; }

    /// <summary>
    /// Contribution level. OptIn means future photos are pooled back.
    /// </summary>
    public ContributionLevel Level { get; init; }

    /// <summary>
    /// If true and this is a new catalog entry, share qualifying existing photos.
    /// </summary>
    public bool SharePhotos { get; init; }
}

/// <summary>
/// Result of the contribution operation.
/// </summary>
public record ContributeToReferenceResult
{
    /// <summary>
    /// Whether the contribution was successful.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// The catalog entry ID (new or updated).
    /// </summary>
    public Guid? CommunityProductCatalogId { get; init; }

    /// <summary>
    /// Whether this was a new catalog entry.
    /// </summary>
    public bool WasNewEntry { get; init; }

    /// <summary>
    /// Whether this updated an existing catalog entry.
    /// </summary>
    public bool WasUpdate { get; init; }

    /// <summary>
    /// User-facing message describing what happened.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Handler for contributing to the community reference catalog.
/// </summary>
public class ContributeToReferenceCommandHandler : ICommandHandler<ContributeToReferenceCommand, ContributeToReferenceResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IEquipmentReferenceService _referenceService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ContributeToReferenceCommandHandler> _logger;

    public ContributeToReferenceCommandHandler(
        IApplicationDbContext context,
        IEquipmentReferenceService referenceService,
        ICurrentUserService currentUserService,
        ILogger<ContributeToReferenceCommandHandler> logger)
    {
        _context = context;
        _referenceService = referenceService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Loads the item from any organization and requires a manufacturer or reporting mark. The
    /// contribution itself is left to IEquipmentReferenceService, whose outcome is copied into the
    /// result.
    /// </summary>
    public async Task<ContributeToReferenceResult> HandleAsync(ContributeToReferenceCommand command, CancellationToken cancellationToken = default)
    {
        // This log line is written before the try block, so it appears even for attempts that
        // later fail.
        _logger.LogInformation("Contributing RollingStock {Id} to community reference, Level={Level}",
            command.RollingStockId, command.Level);

        try
        {
            // Cross-org contribution: no OrganizationId filter
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == command.RollingStockId && r.DeletedAt == null, cancellationToken);

            // A missing id and a soft-deleted item both return "RollingStock not found".
            if (rollingStock == null)
            {
                return new ContributeToReferenceResult
                {
                    Success = false,
                    ErrorMessage = "RollingStock not found"
                };
            }

            // Must have manufacturer or reporting mark to contribute
            if (string.IsNullOrWhiteSpace(rollingStock.Manufacturer) &&
                string.IsNullOrWhiteSpace(rollingStock.ReportingMark))
            {
                // Whitespace-only values count as missing. Either field on its own is enough to
                // pass.
                return new ContributeToReferenceResult
                {
                    Success = false,
                    ErrorMessage = "Item must have a manufacturer or reporting mark to contribute"
                };
            }

            // Call the reference service to handle the contribution
            var result = await _referenceService.ContributeToReferenceAsync(
                rollingStock,
                command.Level,
                _currentUserService.UserId,
                cancellationToken);

            // The service's text goes into Message even when its Success is false. ErrorMessage is
            // set only by this handler's own checks and catch block.
            _logger.LogInformation("Contribution result: Success={Success}, NewEntry={NewEntry}, Id={Id}",
                result.Success, result.WasNewEntry, result.CommunityProductCatalogId);

            return new ContributeToReferenceResult
            {
                Success = result.Success,
                CommunityProductCatalogId = result.CommunityProductCatalogId,
                WasNewEntry = result.WasNewEntry,
                WasUpdate = result.WasUpdate,
                Message = result.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error contributing RollingStock {Id} to reference", command.RollingStockId);

            // The exception details are kept only in the log. The caller always gets the same
            // fixed message, whatever the cause.
            return new ContributeToReferenceResult
            {
                Success = false,
                ErrorMessage = "An error occurred while contributing to the reference catalog"
            };
        }
    }
}
