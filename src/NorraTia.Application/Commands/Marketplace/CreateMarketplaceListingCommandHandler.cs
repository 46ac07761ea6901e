/*
 * Creates a marketplace listing for a rolling stock item once it passes a chain of guards. The
 * guards run in this order: tenant context, plan access to the marketplace, the item exists, the
 * item has no active loan, and the item has no active or draft listing. Each business rule that
 * fails returns a failed result instead of throwing. Missing tenant or user context throws
 * instead. Only after every guard passes is the listing built by the domain factory, given
 * shipping options, optionally published, and persisted in one save.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Marketplace;

public class CreateMarketplaceListingCommandHandler : ICommandHandler<CreateMarketplaceListingCommand, CreateMarketplaceListingResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<CreateMarketplaceListingCommandHandler> _logger;

    public CreateMarketplaceListingCommandHandler(
        IApplicationDbContext context,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<CreateMarketplaceListingCommandHandler> logger)
    {
        _context = context;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<CreateMarketplaceListingResult> HandleAsync(CreateMarketplaceListingCommand command, CancellationToken cancellationToken)
    {
        // The tenant check must come first, because the organization id is needed for the plan
        // check that follows.
        if (_context.CurrentTenantId == null)
            throw new InvalidOperationException("No organization context");

        var organizationId = _context.CurrentTenantId.Value;

        // Check if organization's plan includes marketplace
        var enforcementResult = await _subscriptionEnforcement.CanAccessMarketplaceAsync(organizationId, true, cancellationToken);
        // A plan denial sets FeatureNotAvailable and SuggestedUpgradeTier, so callers can tell it
        // apart from validation failures. A null DenialReason falls back to the generic plan
        // message.
        if (!enforcementResult.IsAllowed)
        {
            _logger.LogWarning(
                "Marketplace feature not available for organization {OrganizationId}: {DenialReason}",
                organizationId,
                enforcementResult.DenialReason);

            return new CreateMarketplaceListingResult
            {
                Success = false,
                ErrorMessage = enforcementResult.DenialReason ?? "Marketplace transactions are not available on your current plan",
                FeatureNotAvailable = true,
                SuggestedUpgradeTier = enforcementResult.SuggestedUpgradeTier
            };
        }

        // Validate rolling stock exists
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == command.RollingStockId, cancellationToken);

        // A missing item returns a plain failure, with FeatureNotAvailable left false.
        if (rollingStock == null)
        {
            return new CreateMarketplaceListingResult
            {
                Success = false,
                ErrorMessage = "Rolling stock not found"
            };
        }

        // Check if item is currently on loan
        var activeLoan = await _context.EquipmentLoans
            .Where(l => l.RollingStockId == command.RollingStockId)
            .Where(l => l.Status == LoanStatus.Active)
            .AnyAsync(cancellationToken);

        // Only loans in Active status block listing. Loans in any other status are ignored by this
        // query.
        if (activeLoan)
        {
            return new CreateMarketplaceListingResult
            {
                Success = false,
                ErrorMessage = "Cannot list items that are currently on loan. Please wait for the item to be returned before listing it."
            };
        }

        // Check if item already has an active listing
        var existingListing = await _context.MarketplaceListings
            .Where(l => l.RollingStockId == command.RollingStockId)
            .Where(l => l.Status == ListingStatus.Active || l.Status == ListingStatus.Draft)
            .FirstOrDefaultAsync(cancellationToken);

        // A Draft listing blocks a new one just as an Active listing does. Listings in any other
        // status do not, so an item can be listed again after those.
        if (existingListing != null)
        {
            return new CreateMarketplaceListingResult
            {
                Success = false,
                ErrorMessage = "This item already has an active or draft listing"
            };
        }

        // The user context is checked only after all validations, so the earlier failures return
        // without needing a user. The user id is passed to Create as the listing's third argument.
        if (_context.CurrentUserId == null)
            throw new InvalidOperationException("No user context");

        var userId = _context.CurrentUserId.Value;

        // Create the listing
        var listing = MarketplaceListing.Create(
            organizationId,
            command.RollingStockId,
            userId,
            command.Title,
            command.Description,
            command.AskingPriceCents,
            command.Type,
            command.PriceNegotiable);

        // Set shipping options
        listing.UpdateShippingOptions(command.ShippingOptions);

        // Publish immediately if requested
        if (command.PublishNow)
        {
            // Publishing happens before Add and the single save, so a published listing is stored
            // in its published state in one write.
            listing.Publish();
        }

        _context.MarketplaceListings.Add(listing);
        // Everything this handler changes is persisted by this one SaveChangesAsync call. The
        // listing id is logged and returned after it succeeds.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created marketplace listing {ListingId} for rolling stock {RollingStockId}",
            listing.Id,
            command.RollingStockId);

        return new CreateMarketplaceListingResult
        {
            Success = true,
            ListingId = listing.Id
        };
    }
}
