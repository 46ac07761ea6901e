/*
 * Decides whether a promotional code can be used and, if so, returns its discount details. The
 * handler uppercases the code, loads the local record and applies a fixed sequence of checks:
 * existence, active flag, start date, expiry, remaining uses, and finally the payment provider's
 * own validation through IStripeService. The first failing check is logged as a warning and
 * returns an invalid result with a reader-facing reason. The full valid result is returned only
 * when every check passes, or when the provider call throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.GiftSubscriptions;

public class ValidatePromotionalCodeQuery : IQuery<ValidatePromotionalCodeResult>
{
    public required string Code { get; init; }
}

/// <summary>
/// Invalid results fill only some fields. An unknown code carries just the reason, later failures
/// also carry the record's Id and Code, and the two date failures add ExpiresAt.
/// </summary>
public class ValidatePromotionalCodeResult
{
    public required bool IsValid { get; init; }
    public string? InvalidReason { get; init; }
    public Guid? PromotionalCodeId { get; init; }
    public string? Code { get; init; }
    public string? Name { get; init; }
    public decimal? DiscountPercent { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public int? UsesRemaining { get; init; }
}

public class ValidatePromotionalCodeQueryHandler : IQueryHandler<ValidatePromotionalCodeQuery, ValidatePromotionalCodeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<ValidatePromotionalCodeQueryHandler> _logger;

    public ValidatePromotionalCodeQueryHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<ValidatePromotionalCodeQueryHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<ValidatePromotionalCodeResult> HandleAsync(
        ValidatePromotionalCodeQuery query,
        CancellationToken cancellationToken)
    {
        // The lookup compares the stored code with the uppercased input, so 'spring10' and
        // 'SPRING10' are looked up the same way.
        var normalizedCode = query.Code.ToUpperInvariant();

        _logger.LogInformation("Validating promotional code: {Code}", normalizedCode);

        // First check our local database
        var promoCode = await _context.PromotionalCodes
            .FirstOrDefaultAsync(p => p.Code == normalizedCode, cancellationToken);

        if (promoCode == null)
        {
            _logger.LogWarning("Promotional code not found: {Code}", normalizedCode);
            return new ValidatePromotionalCodeResult
            {
                IsValid = false,
                InvalidReason = "Invalid promotional code"
            };
        }

        // Check if code is active
        if (!promoCode.IsActive)
        {
            _logger.LogWarning("Promotional code is inactive: {Code}", normalizedCode);
            return new ValidatePromotionalCodeResult
            {
                IsValid = false,
                InvalidReason = "This promotional code is no longer active",
                PromotionalCodeId = promoCode.Id,
                Code = promoCode.Code
            };
        }

        // Check if code has started
        if (promoCode.StartsAt > DateTime.UtcNow)
        {
            _logger.LogWarning(
                "Promotional code not yet valid: {Code}, StartsAt={StartsAt}",
                normalizedCode,
                promoCode.StartsAt);
            // The date is formatted as full month name, two-digit day and four-digit year. Both
            // date checks compare against the current UTC time, and a start time equal to now
            // passes.
            return new ValidatePromotionalCodeResult
            {
                IsValid = false,
                InvalidReason = $"This promotional code becomes valid on {promoCode.StartsAt:MMMM dd, yyyy}",
                PromotionalCodeId = promoCode.Id,
                Code = promoCode.Code,
                ExpiresAt = promoCode.ExpiresAt
            };
        }

        // Check if code is expired
        if (promoCode.ExpiresAt < DateTime.UtcNow)
        {
            // A code whose ExpiresAt equals the current time does not fail the strict less-than
            // test, so expiry applies only after that instant.
            _logger.LogWarning(
                "Promotional code expired: {Code}, ExpiresAt={ExpiresAt}",
                normalizedCode,
                promoCode.ExpiresAt);
            return new ValidatePromotionalCodeResult
            {
                IsValid = false,
                InvalidReason = $"This promotional code expired on {promoCode.ExpiresAt:MMMM dd, yyyy}",
                PromotionalCodeId = promoCode.Id,
                Code = promoCode.Code,
                ExpiresAt = promoCode.ExpiresAt
            };
        }

        // Check if code has uses remaining
        if (promoCode.UsesRemaining.HasValue && promoCode.UsesRemaining.Value <= 0)
        {
            // A null UsesRemaining never fails this check, and a count of 1 still passes, so only
            // 0 or below is rejected.
            _logger.LogWarning("Promotional code has no uses remaining: {Code}", normalizedCode);
            return new ValidatePromotionalCodeResult
            {
                IsValid = false,
                InvalidReason = "This promotional code has reached its maximum number of uses",
                PromotionalCodeId = promoCode.Id,
                Code = promoCode.Code
            };
        }

        // Also validate with Stripe
        try
        {
            // The provider is asked only after every local check passes, so a code rejected
            // locally never reaches it. A false answer rejects the code even when the local record
            // is valid.
            var stripeValid = await _stripeService.ValidatePromotionCodeAsync(normalizedCode, cancellationToken);
            if (!stripeValid)
            {
                _logger.LogWarning("Promotional code invalid in Stripe: {Code}", normalizedCode);
                return new ValidatePromotionalCodeResult
                {
                    IsValid = false,
                    InvalidReason = "This promotional code is not currently valid",
                    PromotionalCodeId = promoCode.Id,
                    Code = promoCode.Code
                };
            }
        }
        catch (Exception ex)
        {
            // An exception here is logged and swallowed, so control falls through to the valid
            // result below, and only an explicit false from the provider rejects the code.
            _logger.LogError(ex, "Error validating promotional code with Stripe: {Code}", normalizedCode);
            // If Stripe validation fails, still allow local database code
        }

        _logger.LogInformation(
            "Promotional code is valid: {Code}, Discount={Discount}%, UsesRemaining={UsesRemaining}",
            normalizedCode,
            promoCode.DiscountPercent,
            promoCode.UsesRemaining);

        // DiscountPercent and UsesRemaining come straight from the local record, not from the
        // provider.
        return new ValidatePromotionalCodeResult
        {
            IsValid = true,
            InvalidReason = null,
            PromotionalCodeId = promoCode.Id,
            Code = promoCode.Code,
            Name = promoCode.Name,
            DiscountPercent = promoCode.DiscountPercent,
            ExpiresAt = promoCode.ExpiresAt,
            UsesRemaining = promoCode.UsesRemaining
        };
    }
}
