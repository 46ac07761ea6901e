using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Command to create a new auction listing.
/// </summary>
public class CreateAuctionListingCommand : ICommand<Result<CreateAuctionListingResult>>
{
    /// <summary>
    /// The ID of the rolling stock item being auctioned.
    /// </summary>
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// The ID of the seller's organization.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The seller's user ID.
    /// </summary>
    public Guid SellerId { get; set; }

    /// <summary>
    /// Listing title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Listing description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Starting bid amount in cents.
    /// </summary>
    public int StartingBidCents { get; set; }

    /// <summary>
    /// Reserve price in cents (optional).
    /// </summary>
    public int? ReservePriceCents { get; set; }

    /// <summary>
    /// Buy-it-now price in cents (optional).
    /// </summary>
    public int? BuyItNowPriceCents { get; set; }

    /// <summary>
    /// Minimum bid increment in cents.
    /// </summary>
    public int BidIncrementCents { get; set; } = 100;

    /// <summary>
    /// Whether to enable anti-sniping protection.
    /// </summary>
    public bool EnableAntiSnipe { get; set; } = true;

    /// <summary>
    /// Minutes before end that enables anti-snipe protection.
    /// </summary>
    public int AntiSnipeMinutes { get; set; } = 5;

    /// <summary>
    /// Auction duration in days.
    /// </summary>
    public int DurationDays { get; set; } = 7;

    /// <summary>
    /// Location of the item.
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Shipping cost in cents.
    /// </summary>
    public int? ShippingPriceCents { get; set; }

    /// <summary>
    /// Shipping destinations.
    /// </summary>
    public string? ShipsTo { get; set; }

    /// <summary>
    /// Whether to publish immediately or save as draft.
    /// </summary>
    public bool PublishImmediately { get; set; } = true;
}

/// <summary>
/// Result of creating an auction listing.
/// </summary>
public class CreateAuctionListingResult
{
    /// <summary>
    /// The created listing's unique identifier.
    /// </summary>
    public Guid ListingId { get; set; }

    /// <summary>
    /// The public ID of the listing.
    /// </summary>
    public string PublicId { get; set; } = string.Empty;

    /// <summary>
    /// When the auction ends.
    /// </summary>
    public DateTime EndsAt { get; set; }

    /// <summary>
    /// Whether the listing was created successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if not successful.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Builds the success shape; ErrorMessage stays null and EndsAt carries the computed end time
    /// even when the listing was saved as a draft.
    /// </summary>
    public static CreateAuctionListingResult Succeeded(Guid id, string publicId, DateTime endsAt) => new()
    {
        ListingId = id,
        PublicId = publicId,
        EndsAt = endsAt,
        Success = true
    };

    /// <summary>
    /// Builds the failure shape with an empty ListingId, empty PublicId and default EndsAt, so
    /// callers must check Success before reading them.
    /// </summary>
    public static CreateAuctionListingResult Failed(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

/// <summary>
/// Handler for CreateAuctionListingCommand.
/// </summary>
public class CreateAuctionListingCommandHandler : ICommandHandler<CreateAuctionListingCommand, Result<CreateAuctionListingResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<CreateAuctionListingCommandHandler> _logger;

    public CreateAuctionListingCommandHandler(
        IApplicationDbContext context,
        IDomainEventDispatcher eventDispatcher,
        ILogger<CreateAuctionListingCommandHandler> logger)
    {
        _context = context;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    /// <summary>
    /// Business-rule rejections come back as a successful Result wrapping a failed payload; only
    /// unexpected exceptions produce a failed Result. Callers must check both layers.
    /// </summary>
    public async Task<Result<CreateAuctionListingResult>> HandleAsync(
        CreateAuctionListingCommand command,
        CancellationToken cancellationToken)
    {
        // Checks run in a fixed order (item lookup, ownership, existing listing, duration), so the
        // first failing rule decides the message returned.
        try
        {
            // Verify the rolling stock exists and belongs to the seller
            var rollingStock = await _context.RollingStocks
                .AsNoTracking()
                .Where(rs => rs.Id == command.RollingStockId && 
                             rs.OrganizationId == command.OrganizationId &&
                             rs.DeletedAt == null)
                .Select(rs => new { rs.Id, rs.Name, rs.CreatedBy })
                .FirstOrDefaultAsync(cancellationToken);

            // Returned when the item is missing, soft-deleted or held by another organization; the
            // three cases are not told apart.
            if (rollingStock == null)
            {
                return Result<CreateAuctionListingResult>.Success(
                    CreateAuctionListingResult.Failed("Item not found or does not belong to your collection"));
            }

            // Verify the seller owns the rolling stock
            if (rollingStock.CreatedBy != command.SellerId.ToString())
            {
                // CreatedBy is stored as a string, so the seller Guid is compared in its default
                // ToString form; any other stored formatting fails this check.
                return Result<CreateAuctionListingResult>.Success(
                    CreateAuctionListingResult.Failed("You can only auction items in your own collection"));
            }

            // Check if this rolling stock already has an active listing
            var existingListing = await _context.MarketplaceListings
                .AsNoTracking()
                .Where(l => l.RollingStockId == command.RollingStockId && 
                            l.DeletedAt == null &&
                            (l.Status == ListingStatus.Draft || l.Status == ListingStatus.Active))
                .AnyAsync(cancellationToken);

            // Only draft and active listings block a new one, so an item whose earlier listing has
            // any other status can be listed again.
            if (existingListing)
            {
                return Result<CreateAuctionListingResult>.Success(
                    CreateAuctionListingResult.Failed("This item already has an active or draft listing"));
            }

            // Validate duration
            if (command.DurationDays < 1 || command.DurationDays > 30)
            {
                // Checked before the end time is computed, so AddDays only ever sees 1 to 30 days.
                return Result<CreateAuctionListingResult>.Success(
                    CreateAuctionListingResult.Failed("Auction duration must be between 1 and 30 days"));
            }

            // Calculate end time
            var endTime = DateTime.UtcNow.AddDays(command.DurationDays);

            // Create the auction listing
            var listing = MarketplaceListing.CreateAuction(
                organizationId: command.OrganizationId,
                rollingStockId: command.RollingStockId,
                sellerId: command.SellerId,
                title: command.Title,
                description: command.Description ?? string.Empty,
                startingBidCents: command.StartingBidCents,
                auctionEndsAt: endTime,
                reservePriceCents: command.ReservePriceCents,
                buyItNowPriceCents: command.BuyItNowPriceCents,
                bidIncrementCents: command.BidIncrementCents,
                enableAntiSnipe: command.EnableAntiSnipe,
                antiSnipeMinutes: command.AntiSnipeMinutes);

            // Set location if provided
            if (!string.IsNullOrWhiteSpace(command.Location))
            {
                // Whitespace-only locations are skipped rather than stored.
                listing.UpdateLocation(command.Location);
            }

            // Set shipping cost if provided
            if (command.ShippingPriceCents.HasValue || !string.IsNullOrWhiteSpace(command.ShipsTo))
            {
                // Shipping is converted from cents to a decimal amount, e.g. 1250 cents becomes
                // 12.50m. A null price is passed through when only ShipsTo is given.
                listing.UpdateShipping(
                    command.ShippingPriceCents.HasValue ? command.ShippingPriceCents.Value / 100m : null,
                    command.ShipsTo);
            }

            // The entity is tracked before Publish runs, and both the insert and the published
            // state are written by the single SaveChangesAsync below.
            await _context.MarketplaceListings.AddAsync(listing, cancellationToken);

            // Publish immediately if requested
            if (command.PublishImmediately)
            {
                // Publishing reuses the end time computed earlier, so the stored end and the
                // returned EndsAt match.
                listing.Publish(endTime);
            }

            // Events are dispatched only after the save succeeds, so handlers never see a listing
            // that failed to persist.
            await _context.SaveChangesAsync(cancellationToken);

            // Dispatch domain events
            await _eventDispatcher.DispatchAsync(listing.DomainEvents, cancellationToken);
            // Cleared after dispatch so that a later save or dispatch of the same entity does not
            // raise these events again.
            listing.ClearDomainEvents();

            _logger.LogInformation(
                "Created auction listing {ListingId} for RollingStock {RollingStockId}, ends at {AuctionEndsAt}",
                listing.Id, command.RollingStockId, endTime);

            return Result<CreateAuctionListingResult>.Success(
                CreateAuctionListingResult.Succeeded(listing.Id, listing.PublicId, endTime));
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the listing factory or its setters is treated as invalid
            // input and its message is returned to the caller as a failed payload.
            _logger.LogWarning(ex, "Invalid auction parameters");
            return Result<CreateAuctionListingResult>.Success(
                CreateAuctionListingResult.Failed(ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating auction listing");
            // Any other exception becomes a failed Result whose message includes the exception
            // text.
            return Result<CreateAuctionListingResult>.Failure(
                $"Failed to create auction: {ex.Message}");
        }
    }
}
