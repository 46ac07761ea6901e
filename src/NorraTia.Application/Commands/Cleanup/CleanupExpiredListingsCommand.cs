/*
 * Marks marketplace listings as expired once their expiry time has passed, across all tenants. The
 * handler loads every Active listing with a non-null ExpiresAt earlier than now and no DeletedAt.
 * It calls MarkAsExpired on each, records the id, and commits all changes with one save. On an
 * exception the result reports failure and carries the exception text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Cleanup;

/// <summary>
/// Command to mark expired marketplace listings
/// </summary>
public class CleanupExpiredListingsCommand : ICommand<CleanupExpiredListingsResult>
{
}

/// <summary>
/// Result of the cleanup operation
/// </summary>
public class CleanupExpiredListingsResult
{
    public bool Success { get; set; }
    public int ListingsExpired { get; set; }
    public string? ErrorMessage { get; set; }
    public List<Guid> ExpiredListingIds { get; set; } = new();
}

/// <summary>
/// Handler for cleaning up expired marketplace listings
/// </summary>
public class CleanupExpiredListingsCommandHandler : ICommandHandler<CleanupExpiredListingsCommand, CleanupExpiredListingsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CleanupExpiredListingsCommandHandler> _logger;

    public CleanupExpiredListingsCommandHandler(
        IApplicationDbContext context,
        ILogger<CleanupExpiredListingsCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CleanupExpiredListingsResult> HandleAsync(CleanupExpiredListingsCommand command, CancellationToken cancellationToken = default)
    {
        // Success is true by default and becomes false only in the catch. An empty run still
        // returns success with a count of 0.
        var result = new CleanupExpiredListingsResult { Success = true };

        try
        {
            _logger.LogInformation("Starting cleanup of expired marketplace listings");

            // Find active listings that have expired
            var expiredListings = await _context.MarketplaceListings
                .IgnoreQueryFilters() // Process all tenants
                .Where(l => l.Status == ListingStatus.Active)
                .Where(l => l.ExpiresAt != null && l.ExpiresAt < DateTime.UtcNow)
                .Where(l => l.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Ignoring query filters drops every global filter, not only the tenant one. That is
            // why the query repeats the DeletedAt check itself. A listing that is Active with
            // ExpiresAt one minute in the past qualifies, while one with a null ExpiresAt never
            // does.
            _logger.LogInformation("Found {Count} expired listings", expiredListings.Count);

            foreach (var listing in expiredListings)
            {
                // Each listing is changed in memory only. Nothing is stored until the single save
                // after the loop, so a failed save leaves every listing as it was.
                listing.MarkAsExpired();
                result.ExpiredListingIds.Add(listing.Id);

                _logger.LogInformation("Expired listing {ListingId} (Org: {OrgId}) - Expired on: {ExpiresAt}",
                    listing.Id, listing.OrganizationId, listing.ExpiresAt);
            }

            // Save changes
            await _context.SaveChangesAsync(cancellationToken);

            // The count comes from the collected ids after the save succeeds. If the save throws,
            // ListingsExpired stays 0 while ExpiredListingIds still holds the ids from the loop.
            result.ListingsExpired = result.ExpiredListingIds.Count;

            _logger.LogInformation("Cleanup completed: {Count} listings expired", result.ListingsExpired);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up expired listings");
            // Failure here covers both the query and the save, and the exception text is returned
            // as ErrorMessage.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
}
