/*
 * Creates a discount code in Stripe and then records it locally. The command carries the code, the
 * percentage, the validity window and an optional use limit. The handler checks the dates, the
 * percentage range and the limit, and rejects a code whose upper-cased form already exists. It
 * then creates a Stripe coupon, a Stripe promotion code tied to that coupon, and finally the
 * PromotionalCode row. The result echoes the inputs alongside the new local id and both Stripe
 * ids.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.GiftSubscriptions;

/// <summary>
/// Command to create a promotional discount code
/// </summary>
public class CreatePromotionalCodeCommand : ICommand<CreatePromotionalCodeResult>
{
    /// <summary>
    /// The code is stored and sent to Stripe upper-cased, so codes that differ only in letter case
    /// count as duplicates.
    /// </summary>
    public required string Code { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// This is a percentage. It is accepted when greater than 0 and at most 100.
    /// </summary>
    public required decimal DiscountPercent { get; init; }
    public required DateTime StartsAt { get; init; }
    public required DateTime ExpiresAt { get; init; }
    /// <summary>
    /// Null means no local limit, and Stripe then receives int.MaxValue as its redemption cap.
    /// </summary>
    public int? MaxUses { get; init; }
    public string? Description { get; init; }
}

/// <summary>
/// Result of promotional code creation
/// </summary>
public class CreatePromotionalCodeResult
{
    public required Guid PromotionalCodeId { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// These ids are returned by IStripeService and kept so the local record can be tied to the
    /// Stripe objects.
    /// </summary>
    public required string StripeCouponId { get; init; }
    public required string StripePromotionCodeId { get; init; }
    public required decimal DiscountPercent { get; init; }
    public required DateTime StartsAt { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public int? MaxUses { get; init; }
}

/// <summary>
/// Handler for CreatePromotionalCodeCommand
/// </summary>
public class CreatePromotionalCodeCommandHandler : ICommandHandler<CreatePromotionalCodeCommand, CreatePromotionalCodeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<CreatePromotionalCodeCommandHandler> _logger;

    public CreatePromotionalCodeCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<CreatePromotionalCodeCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<CreatePromotionalCodeResult> HandleAsync(
        CreatePromotionalCodeCommand command,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Creating promotional code: Code={Code}, Discount={Discount}%, Valid={StartsAt} to {ExpiresAt}",
            command.Code, command.DiscountPercent, command.StartsAt, command.ExpiresAt);

        // Validate dates
        if (command.ExpiresAt <= command.StartsAt)
        {
            throw new InvalidOperationException("Expiration date must be after start date");
        }

        // The expiry is compared with DateTime.UtcNow. A window that lies entirely in the past
        // fails here even though the ordering check above passed.
        if (command.ExpiresAt <= DateTime.UtcNow)
        {
            throw new InvalidOperationException("Expiration date must be in the future");
        }

        // Validate discount
        if (command.DiscountPercent <= 0 || command.DiscountPercent > 100)
        {
            // Example: 0 and 150 throw, while 100 passes. 0.5 also passes, since only the bounds
            // are checked.
            throw new InvalidOperationException("Discount percentage must be between 1 and 100");
        }

        // Validate max uses
        if (command.MaxUses.HasValue && command.MaxUses.Value <= 0)
        {
            // A supplied limit of 0 or less throws. Null skips this check.
            throw new InvalidOperationException("Maximum uses must be greater than zero");
        }

        // Check if code already exists
        var normalizedCode = command.Code.ToUpperInvariant();
        // The lookup uses the normalized form, which matches how codes are stored below.
        var existingCode = await _context.PromotionalCodes
            .FirstOrDefaultAsync(p => p.Code == normalizedCode, cancellationToken);

        if (existingCode != null)
        {
            _logger.LogWarning("Promotional code already exists: {Code}", command.Code);
            throw new InvalidOperationException($"Promotional code '{command.Code}' already exists");
        }

        // CRITICAL: Create Stripe coupon BEFORE saving to database
        // This ensures we fail fast if Stripe is down, and keeps DB transaction short
        var stripeCouponId = await _stripeService.CreateCouponAsync(
            percentOff: command.DiscountPercent,
            duration: "once", // Single-use discount for gift purchases
            name: command.Name,
            metadata: new Dictionary<string, string>
            {
                { "Code", normalizedCode },
                { "CampaignName", command.Name }
            },
            cancellationToken: cancellationToken);

        // The coupon id is passed to the promotion-code call next. For example, MaxUses 50 caps
        // Stripe redemptions at 50, and a null MaxUses sends int.MaxValue.
        _logger.LogInformation(
            "Created Stripe coupon: CouponId={CouponId}, Discount={Discount}%",
            stripeCouponId, command.DiscountPercent);

        // Create Stripe promotion code (user-facing version of coupon)
        var stripePromotionCodeId = await _stripeService.CreatePromotionCodeAsync(
            couponId: stripeCouponId,
            code: normalizedCode,
            maxRedemptions: command.MaxUses ?? int.MaxValue, // Enforce global limit
            cancellationToken);

        _logger.LogInformation(
            "Created Stripe promotion code: PromotionCodeId={PromotionCodeId}, Code={Code}",
            stripePromotionCodeId, normalizedCode);

        // Create promotional code entity with both internal and Stripe IDs
        var promotionalCode = PromotionalCode.Create(
            normalizedCode,
            command.Name,
            stripeCouponId,
            stripePromotionCodeId,
            command.DiscountPercent,
            command.StartsAt,
            command.ExpiresAt,
            command.MaxUses,
            command.Description);

        // Both Stripe objects already exist when this save runs. The entity stores the normalized
        // code together with both Stripe ids.
        _context.PromotionalCodes.Add(promotionalCode);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Promotional code created successfully: Id={Id}, Code={Code}",
            promotionalCode.Id, promotionalCode.Code);

        // The Stripe ids come from the calls above. The percentage, dates and limit are echoed
        // from the command, not read back from the saved entity.
        return new CreatePromotionalCodeResult
        {
            PromotionalCodeId = promotionalCode.Id,
            Code = promotionalCode.Code,
            StripeCouponId = stripeCouponId,
            StripePromotionCodeId = stripePromotionCodeId,
            DiscountPercent = command.DiscountPercent,
            StartsAt = command.StartsAt,
            ExpiresAt = command.ExpiresAt,
            MaxUses = command.MaxUses
        };
    }
}
