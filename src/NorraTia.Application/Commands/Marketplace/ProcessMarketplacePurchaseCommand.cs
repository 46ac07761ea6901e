/*
 * Starts a marketplace purchase for the signed-in user and returns a payment client secret instead
 * of completing the payment. The handler resolves the buyer's billing organization and checks that
 * its plan allows marketplace transactions. It then validates the listing and the chosen delivery
 * mode, and computes the total, platform fee and seller payout in cents. Next it makes sure the
 * organization has a Stripe customer, creates a payment intent that carries the amounts and the
 * delivery details as metadata, and saves the purchase record. Failures come back as a result with
 * Success false rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

public class ProcessMarketplacePurchaseCommand : ICommand<MarketplacePurchaseResult>
{
    public Guid ListingId { get; set; }
    public string? PaymentMethodId { get; set; }
    /// <summary>
    /// The address fields are read only when UseLocalPickup is false; in that case Line1, City,
    /// State and Country must be non-blank, while Line2 and PostalCode may be null.
    /// </summary>
    public string? ShippingAddressLine1 { get; set; }
    public string? ShippingAddressLine2 { get; set; }
    public string? ShippingCity { get; set; }
    public string? ShippingState { get; set; }
    public string? ShippingPostalCode { get; set; }
    public string? ShippingCountry { get; set; }
    public bool UseLocalPickup { get; set; }
}

public class MarketplacePurchaseResult
{
    public bool Success { get; set; }
    public string? PaymentIntentId { get; set; }
    public string? ClientSecret { get; set; } // Client uses this to complete payment
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Holds dollars: the handler divides the cent total by 100.
    /// </summary>
    public decimal TotalAmount { get; set; }

    /// <summary>True when the purchase was rejected because the buyer's organization
    /// plan does not allow it. SuggestedUpgradeTier points at the tier the buyer needs.</summary>
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

public class ProcessMarketplacePurchaseCommandHandler : ICommandHandler<ProcessMarketplacePurchaseCommand, MarketplacePurchaseResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<ProcessMarketplacePurchaseCommandHandler> _logger;
    /// <summary>
    /// Applied to the item price only, not to shipping, and the result is truncated to whole cents.
    /// </summary>
    private const decimal PLATFORM_FEE_PERCENTAGE = 0.05m; // 5% platform fee

    public ProcessMarketplacePurchaseCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<ProcessMarketplacePurchaseCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<MarketplacePurchaseResult> HandleAsync(ProcessMarketplacePurchaseCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // A missing user throws here, and the catch below reports it with the generic error
            // message.
            var buyerId = _context.CurrentUserId ?? throw new InvalidOperationException("No user context");

            var buyer = await _context.Users
                .Include(u => u.Memberships)
                    .ThenInclude(om => om.Organization)
                .FirstOrDefaultAsync(u => u.Id == buyerId, cancellationToken);

            if (buyer == null) return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Buyer not found" };

            // Billing uses the organization of the primary membership, falling back to the first
            // membership; a user with no memberships fails the check below.
            var buyerPrimaryMembership = buyer.Memberships.FirstOrDefault(om => om.IsPrimary)
                ?? buyer.Memberships.FirstOrDefault();

            if (buyerPrimaryMembership?.Organization is null)
                return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Buyer has no organization for billing" };

            var buyerOrgId = buyerPrimaryMembership.Organization.Id;

            // Tier gate: the buyer's organization plan must allow marketplace purchases.
            var purchaseCheck = await _subscriptionEnforcement.CanAccessMarketplaceAsync(
                buyerOrgId, requiresTransactionAccess: true, cancellationToken);

            // Denials set QuotaExceeded, so callers can tell a plan limit apart from other
            // failures.
            if (!purchaseCheck.IsAllowed)
            {
                _logger.LogWarning(
                    "Marketplace purchase denied for organization {OrganizationId}: {DenialReason}",
                    buyerOrgId, purchaseCheck.DenialReason);

                return new MarketplacePurchaseResult
                {
                    Success = false,
                    ErrorMessage = purchaseCheck.DenialReason ?? "You cannot purchase from the marketplace on your current plan.",
                    QuotaExceeded = true,
                    SuggestedUpgradeTier = purchaseCheck.SuggestedUpgradeTier
                };
            }

            var listing = await _context.MarketplaceListings
                .Include(l => l.RollingStock)
                .Include(l => l.Seller)
                .Include(l => l.Organization)
                .FirstOrDefaultAsync(l => l.Id == command.ListingId, cancellationToken);

            if (listing == null) return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Listing not found" };
            if (listing.Status != ListingStatus.Active) return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Listing is not available for purchase" };
            // Only Active listings can be bought, and a buyer cannot buy a listing whose SellerId
            // equals their own user id.
            if (listing.SellerId == buyerId) return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Cannot purchase your own listing" };

            // Calculate amounts
            var itemAmount = listing.AskingPriceCents;
            // Shipping stays 0 for local pickup. When shipping is chosen it takes the domestic
            // rate, and a listing that allows shipping but has no domestic rate also ships for 0.
            var shippingAmount = 0;

            if (!command.UseLocalPickup)
            {
                if (!listing.ShippingOptions.ShippingAvailable)
                    return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Shipping is not available for this item" };

                shippingAmount = listing.ShippingOptions.DomesticShippingCents ?? 0;

                // PostalCode and Line2 are not required here; the metadata below stores empty
                // strings for them when they are null.
                if (string.IsNullOrWhiteSpace(command.ShippingAddressLine1) ||
                    string.IsNullOrWhiteSpace(command.ShippingCity) ||
                    string.IsNullOrWhiteSpace(command.ShippingState) ||
                    string.IsNullOrWhiteSpace(command.ShippingCountry))
                {
                    return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Shipping address is required" };
                }
            }
            else if (!listing.ShippingOptions.LocalPickupAvailable)
            {
                return new MarketplacePurchaseResult { Success = false, ErrorMessage = "Local pickup is not available for this item" };
            }

            // Example: an asking price of 1999 and shipping of 500 give a total of 2499. The fee
            // is 1999 * 0.05 = 99.95, truncated to 99, so the payout is 1900. Shipping is charged
            // to the buyer but counts toward neither the fee nor the payout.
            var totalAmount = itemAmount + shippingAmount;
            var platformFee = (int)(itemAmount * PLATFORM_FEE_PERCENTAGE);
            var sellerPayout = itemAmount - platformFee;

            // Create/Get Stripe Customer for buyer
            var buyerOrg = buyerPrimaryMembership.Organization;
            var stripeCustomerId = buyerOrg.StripeCustomerId;
            // A customer is created only when the organization has no stored id; the new id is set
            // on the organization and persisted by the SaveChanges below together with the
            // purchase.
            if (string.IsNullOrEmpty(stripeCustomerId))
            {
                stripeCustomerId = await _stripeService.CreateCustomerAsync(
                    buyerOrg.BillingEmail ?? buyer.Email!,
                    buyerOrg.Name,
                    new Dictionary<string, string>
                    {
                        { "organization_id", buyerOrg.Id.ToString() },
                        { "user_id", buyer.Id.ToString() }
                    },
                    cancellationToken);
                buyerOrg.SetStripeCustomerId(stripeCustomerId);
            }

            // Create payment metadata
            var metadata = new Dictionary<string, string>
            {
                { "listing_id", listing.Id.ToString() },
                { "seller_id", listing.SellerId.ToString() },
                { "buyer_id", buyerId.ToString() },
                { "item_amount", itemAmount.ToString() },
                { "shipping_amount", shippingAmount.ToString() },
                { "platform_fee", platformFee.ToString() },
                { "seller_payout", sellerPayout.ToString() },
                { "type", "marketplace_purchase" }
            };

            // The intent carries either the shipping address or a use_local_pickup flag, never
            // both; the non-null assertions hold because the address check above already ran on
            // this path.
            if (!command.UseLocalPickup)
            {
                metadata["shipping_address_line1"] = command.ShippingAddressLine1!;
                metadata["shipping_address_line2"] = command.ShippingAddressLine2 ?? "";
                metadata["shipping_city"] = command.ShippingCity!;
                metadata["shipping_state"] = command.ShippingState!;
                metadata["shipping_postal_code"] = command.ShippingPostalCode ?? "";
                metadata["shipping_country"] = command.ShippingCountry!;
            }
            else
            {
                metadata["use_local_pickup"] = "true";
            }

            // Create Payment Intent with Stripe
            var paymentIntentSecret = await _stripeService.CreatePaymentIntentAsync(
                totalAmount,
                "usd",
                stripeCustomerId,
                metadata,
                cancellationToken);

            // Create purchase record (pending)
            var purchase = MarketplacePurchase.Create(
                listing,
                buyerId,
                totalAmount,
                platformFee,
                command.UseLocalPickup);

            // The purchase is stored only after the payment intent was created, so a Stripe
            // failure leaves no purchase row; the amount sent to Stripe is the cent total in USD.
            _context.MarketplacePurchases.Add(purchase);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created payment intent for marketplace purchase {PurchaseId} of listing {ListingId}",
                purchase.Id, listing.Id);

            // ClientSecret carries the value returned by CreatePaymentIntentAsync, and TotalAmount
            // converts cents to dollars, so 2499 becomes 24.99.
            return new MarketplacePurchaseResult
            {
                Success = true,
                ClientSecret = paymentIntentSecret,
                TotalAmount = totalAmount / 100m
            };
        }
        catch (Exception ex)
        {
            // Exceptions are logged in full, but the caller gets only a generic message.
            _logger.LogError(ex, "Error processing marketplace purchase");
            return new MarketplacePurchaseResult
            {
                Success = false,
                ErrorMessage = "An error occurred processing your purchase. Please try again."
            };
        }
    }
}
