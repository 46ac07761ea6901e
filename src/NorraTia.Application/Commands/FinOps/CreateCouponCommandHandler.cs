/*
 * Creates a discount coupon for the current organization. The handler validates the command and
 * rejects a code already held by a non-deleted coupon. It then registers a coupon and a promotion
 * code with Stripe, and only after that saves the local Coupon that records the returned Stripe
 * coupon ID. Stripe must come first because Coupon.Create needs that ID. Validation misses and
 * thrown exceptions both come back as a CreateCouponResult with Success false rather than being
 * thrown to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Handler for creating coupons with Stripe integration.
/// </summary>
public class CreateCouponCommandHandler : ICommandHandler<CreateCouponCommand, CreateCouponResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Handles both Stripe calls; the coupon ID it returns is what links the local entity to
    /// Stripe.
    /// </summary>
    private readonly Interfaces.IStripeService _stripeService;
    private readonly ILogger<CreateCouponCommandHandler> _logger;

    public CreateCouponCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Interfaces.IStripeService stripeService,
        ILogger<CreateCouponCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<CreateCouponResult> HandleAsync(
        CreateCouponCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant there is no organization to own the coupon or to tag in the Stripe
            // metadata, so the handler stops before any database or Stripe work.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.Code))
            {
                return new CreateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Coupon code is required"
                };
            }

            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Coupon name is required"
                };
            }

            // Only the lower bound is checked: 0 and negative discounts are rejected, and any
            // positive value goes on to Stripe.
            if (command.DiscountValue <= 0)
            {
                return new CreateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Discount value must be greater than zero"
                };
            }

            // Check for duplicate coupon code
            var existingCoupon = await _context.Coupons
                .AnyAsync(c => c.Code == command.Code.ToUpperInvariant() && c.DeletedAt == null, cancellationToken);

            // The lookup compares stored codes with the uppercased command code and skips
            // soft-deleted coupons, so the code of a deleted coupon can be used again. For
            // example, a command code of 'spring10' becomes 'SPRING10' and matches a stored
            // 'SPRING10'.
            if (existingCoupon)
            {
                return new CreateCouponResult
                {
                    Success = false,
                    ErrorMessage = $"A coupon with code '{command.Code}' already exists"
                };
            }

            // Build metadata for Stripe
            var metadata = new Dictionary<string, string>
            {
                ["organizationId"] = tenantId.Value.ToString(),
                ["code"] = command.Code.ToUpperInvariant()
            };

            // Campaign source is added to the Stripe metadata only when it has non-whitespace
            // text, so a blank value adds no key.
            if (!string.IsNullOrWhiteSpace(command.CampaignSource))
            {
                metadata["campaignSource"] = command.CampaignSource;
            }

            // Create Stripe coupon first
            var stripeCouponId = await _stripeService.CreateCouponAsync(
                percentOff: command.Type == CouponType.Percentage ? command.DiscountValue : 0,
                duration: command.Duration,
                name: command.Name,
                durationInMonths: command.Duration == "repeating" ? command.DurationInMonths : null,
                metadata: metadata,
                cancellationToken: cancellationToken);

            // Create a Stripe promotion code with the desired code string
            await _stripeService.CreatePromotionCodeAsync(
                stripeCouponId,
                command.Code.ToUpperInvariant(),
                command.MaxRedemptions ?? 0,
                cancellationToken);

            // Create the domain entity
            var coupon = Coupon.Create(
                organizationId: tenantId.Value,
                stripeCouponId: stripeCouponId,
                code: command.Code,
                name: command.Name,
                type: command.Type,
                discountValue: command.DiscountValue,
                duration: command.Duration,
                durationInMonths: command.DurationInMonths,
                maxRedemptions: command.MaxRedemptions,
                expiresAt: command.ExpiresAt,
                description: command.Description,
                eligiblePlans: command.EligiblePlans,
                newCustomersOnly: command.NewCustomersOnly,
                campaignSource: command.CampaignSource,
                geographicRestriction: command.GeographicRestriction);

            // Stripe received DiscountValue as percentOff only for Percentage coupons; any other
            // type sent 0. It received DurationInMonths only when Duration is exactly "repeating",
            // and a missing MaxRedemptions was sent as 0. The entity keeps every command value as
            // given.
            _context.Coupons.Add(coupon);
            // Add and save run only after both Stripe calls returned; if either Stripe call
            // throws, nothing is added locally and the catch returns a failure.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created coupon {CouponId} '{Code}' with Stripe ID {StripeCouponId} for organization {OrganizationId}",
                coupon.Id, coupon.Code, stripeCouponId, tenantId.Value);

            // Id is the local coupon ID, not the Stripe coupon ID.
            return new CreateCouponResult
            {
                Success = true,
                Id = coupon.Id
            };
        }
        catch (Exception ex)
        {
            // Any exception ends here, including cancellation through the token. The caller only
            // gets the generic message below, so the details exist only in this log entry.
            _logger.LogError(ex,
                "Error creating coupon '{Code}'",
                command.Code);

            return new CreateCouponResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the coupon"
            };
        }
    }
}
