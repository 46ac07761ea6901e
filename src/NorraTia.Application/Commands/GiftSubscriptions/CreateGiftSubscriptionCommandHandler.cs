/*
 * Records a gift subscription once a Stripe checkout has been paid, then emails the purchaser and
 * the recipient. HandleAsync looks up the optional purchaser, requires an active tier and a 3, 6
 * or 12 month duration, and returns the stored gift when the Stripe session was already processed.
 * Otherwise it resolves an optional promo code, stages the gift, the promo usage and the promo
 * counter change, and commits them in one SaveChangesAsync. The two private email helpers run only
 * after that commit and swallow their own failures, so the returned result does not depend on mail
 * delivery.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.GiftSubscriptions;

/// <summary>
/// Handler for CreateGiftSubscriptionCommand.
/// Creates a gift subscription after Stripe payment is confirmed.
/// </summary>
public class CreateGiftSubscriptionCommandHandler : ICommandHandler<CreateGiftSubscriptionCommand, CreateGiftSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateGiftSubscriptionCommandHandler> _logger;
    private readonly IEmailService _emailService;

    public CreateGiftSubscriptionCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateGiftSubscriptionCommandHandler> logger,
        IEmailService emailService)
    {
        _context = context;
        _logger = logger;
        _emailService = emailService;
    }

    public async Task<CreateGiftSubscriptionResult> HandleAsync(
        CreateGiftSubscriptionCommand command,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Creating gift subscription: Purchaser={PurchaserEmail} (Id={PurchaserId}), Recipient={RecipientEmail}, Tier={TierId}, Duration={Duration}mo",
            command.PurchaserEmail,
            command.PurchaserId,
            command.RecipientEmail,
            command.TierId,
            command.DurationMonths);

        // Validate PurchaserId links to a valid user (if provided)
        ApplicationUser? purchaser = null;
        // A PurchaserId that matches no user only logs a warning. purchaser stays null, so the
        // email address and display name used later fall back to the values in the command.
        if (command.PurchaserId.HasValue)
        {
            purchaser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == command.PurchaserId.Value, cancellationToken);

            if (purchaser == null)
            {
                _logger.LogWarning(
                    "Purchaser ID {PurchaserId} provided but user not found, treating as anonymous purchase",
                    command.PurchaserId);
                // Continue with null PurchaserId - anonymous purchase allowed
            }
        }

        // Validate tier exists
        var tier = await _context.SubscriptionPlans
            .FirstOrDefaultAsync(p => p.Id == command.TierId && p.IsActive, cancellationToken);

        // Inactive plans are rejected the same way as missing ones, because the query filters on
        // IsActive as well as Id.
        if (tier == null)
        {
            _logger.LogError("Invalid or inactive tier: {TierId}", command.TierId);
            throw new InvalidOperationException($"Invalid or inactive subscription tier: {command.TierId}");
        }

        // Validate duration
        if (command.DurationMonths is not (3 or 6 or 12))
        {
            // Only the exact values 3, 6 and 12 pass the pattern. Values such as 0, 1, 9 or 24
            // reach this throw.
            _logger.LogError("Invalid gift duration: {Duration} months", command.DurationMonths);
            throw new InvalidOperationException($"Invalid gift duration: {command.DurationMonths} months. Must be 3, 6, or 12.");
        }

        // Check for existing gift from same Stripe session (idempotency)
        var existingGift = await _context.GiftSubscriptions
            .FirstOrDefaultAsync(g => g.StripeSessionId == command.StripeSessionId, cancellationToken);

        // The Stripe session id acts as the idempotency key. A repeated call with the same session
        // returns the stored gift, writes nothing and sends no emails. The tier and duration
        // checks above still run first, so a replay for a tier that has since been deactivated
        // throws instead.
        if (existingGift != null)
        {
            _logger.LogWarning(
                "Gift subscription already exists for Stripe session: {SessionId}, Gift={GiftId}",
                command.StripeSessionId,
                existingGift.Id);

            // TierName comes from the freshly loaded tier, and the other fields come from the
            // stored gift.
            return new CreateGiftSubscriptionResult
            {
                GiftSubscriptionId = existingGift.Id,
                RedemptionCode = existingGift.Code,
                ExpiresAt = existingGift.ExpiresAt,
                TierName = tier.Name,
                DurationMonths = existingGift.DurationMonths,
                RecipientEmail = existingGift.RecipientEmail
            };
        }

        // Validate promo code if provided
        Guid? promotionalCodeId = null;
        if (!string.IsNullOrWhiteSpace(command.PromotionalCode))
        {
            // The input is upper-cased before comparison, so "spring10" matches "SPRING10"; the
            // promo-code creation handler stores codes upper-cased. An unknown or inactive code is
            // ignored, and the gift is still created with no promotional code id.
            var promotionalCode = await _context.PromotionalCodes
                .FirstOrDefaultAsync(
                    p => p.Code == command.PromotionalCode.ToUpperInvariant() && p.IsActive,
                    cancellationToken);

            if (promotionalCode != null)
            {
                promotionalCodeId = promotionalCode.Id;
                // The logged discount is the amount the command carries, not a value recomputed
                // from the code; a null amount logs as zero.
                _logger.LogInformation(
                    "Gift purchase used promotional code: {PromoCode}, Discount={Discount:C}",
                    command.PromotionalCode,
                    command.DiscountAmount ?? 0);
            }
        }

        // Create gift subscription record FIRST (before updating promo code)
        // This ensures we have GiftSubscription.Id for PromotionalCodeUsage
        var gift = GiftSubscription.Create(
            command.PurchaserEmail,
            command.RecipientEmail,
            command.TierId,
            command.BillingInterval.ToString(),
            command.DurationMonths,
            tier.StripeMonthlyPriceId ?? tier.StripeAnnualPriceId ?? "dynamic",
            command.AmountPaid,
            command.PersonalMessage,
            command.RecipientName,
            command.PurchaserName,
            command.PurchaserId,
            promotionalCodeId,
            command.DiscountAmount);

        // Storing the session id on the gift is what lets the idempotency lookup above find this
        // gift on a later call.
        gift.SetStripeSessionId(command.StripeSessionId);
        gift.SetStripePaymentIntent(command.StripePaymentIntentId);

        // Add only stages the insert. Nothing is written until the SaveChangesAsync below, so the
        // gift, any usage row and the counter change commit together or not at all.
        _context.GiftSubscriptions.Add(gift);

        // Track promotional code usage if used
        // Now gift.Id is available for PromotionalCodeUsage.GiftSubscriptionId
        if (promotionalCodeId.HasValue && command.DiscountAmount.HasValue)
        {
            // Only track usage for authenticated purchasers (PromotionalCodeUsage requires UserId)
            if (command.PurchaserId.HasValue)
            {
                // A usage row is created only when the promo code resolved, a discount amount was
                // supplied and a PurchaserId was given.
                var usage = PromotionalCodeUsage.Create(
                    promotionalCodeId.Value,
                    command.PurchaserId.Value,
                    gift.Id,
                    command.DiscountAmount.Value);

                _context.PromotionalCodeUsages.Add(usage);
            }

            // Update promo code usage count (works for both authenticated and anonymous)
            var promoCode = await _context.PromotionalCodes
                .FirstOrDefaultAsync(p => p.Id == promotionalCodeId.Value, cancellationToken);
            // The code is loaded a second time by Id. The null-conditional call skips Use when the
            // code is no longer found, instead of failing the purchase.
            promoCode?.Use();
        }

        // This single save is the commit point. An exception here propagates before any email is
        // attempted.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Gift subscription created: {GiftId}, Code={Code}, Expires={ExpiresAt}",
            gift.Id,
            gift.Code,
            gift.ExpiresAt);

        // Send gift notification emails
        // Email composition delegated to IEmailService template system
        // Failed emails don't block gift purchase (logged only)
        var purchaserEmail = purchaser?.Email ?? command.PurchaserEmail;
        // Example: a found user with FirstName "Ana" and an empty LastName gives "Ana" after Trim.
        // With no user, PurchaserName is used, or "A Friend" when that is null.
        var purchaserDisplayName = purchaser is not null
            ? $"{purchaser.FirstName} {purchaser.LastName}".Trim()
            : command.PurchaserName ?? "A Friend";

        // Send confirmation email to the purchaser (they paid!)
        await SendPurchaseConfirmationEmailAsync(
            purchaserEmail,
            purchaserDisplayName,
            gift,
            tier,
            cancellationToken);

        // Send gift notification to the recipient
        await SendGiftNotificationEmailAsync(
            purchaserDisplayName,
            gift,
            tier,
            cancellationToken);

        // Returned after both email attempts, whatever their outcome.
        return new CreateGiftSubscriptionResult
        {
            GiftSubscriptionId = gift.Id,
            RedemptionCode = gift.Code,
            ExpiresAt = gift.ExpiresAt,
            TierName = tier.Name,
            DurationMonths = gift.DurationMonths,
            RecipientEmail = gift.RecipientEmail
        };
    }

    /// <summary>
    /// Sends purchase confirmation email to the gift purchaser.
    /// </summary>
    private async Task SendPurchaseConfirmationEmailAsync(
        string purchaserEmail,
        string purchaserDisplayName,
        GiftSubscription gift,
        SubscriptionPlan tier,
        CancellationToken cancellationToken)
    {
        // The catch covers every exception, including cancellation raised during the send. A mail
        // failure is therefore only logged, and the already-saved purchase still succeeds.
        try
        {
            // The keys feed the "gift-purchase-confirmation" template. The recipient name falls
            // back to the recipient's email address. The amount and expiry date are formatted with
            // the current culture's currency symbol and month names.
            var emailData = new Dictionary<string, string>
            {
                { "purchaser_name", purchaserDisplayName },
                { "recipient_email", gift.RecipientEmail },
                { "recipient_name", gift.RecipientName ?? gift.RecipientEmail },
                { "tier_name", tier.Name },
                { "duration_months", gift.DurationMonths.ToString() },
                { "redemption_code", gift.Code },
                { "amount_paid", gift.AmountPaid.ToString("C") },
                { "expires_at", gift.ExpiresAt.ToString("MMMM dd, yyyy") },
                { "redemption_url", $"https://giftportal.example/redeem/{gift.Code}" },
                { "personal_message", gift.Message ?? "" }
            };

            await _emailService.SendEmailAsync(
                purchaserEmail,
                "Gift Subscription Purchase Confirmation",
                "gift-purchase-confirmation",
                emailData,
                cancellationToken);

            _logger.LogInformation(
                "Gift purchase confirmation email sent to purchaser: {Email}",
                purchaserEmail);
        }
        catch (Exception emailEx)
        {
            _logger.LogError(emailEx,
                "Failed to send gift purchase confirmation email to: {Email}",
                purchaserEmail);
        }
    }

    /// <summary>
    /// Sends gift notification email to the recipient.
    /// </summary>
    private async Task SendGiftNotificationEmailAsync(
        string purchaserDisplayName,
        GiftSubscription gift,
        SubscriptionPlan tier,
        CancellationToken cancellationToken)
    {
        // This email follows the same error policy as the purchaser email: any failure is logged
        // and swallowed.
        try
        {
            // Unlike the purchaser email, a missing recipient name falls back to "Valued
            // Customer", and the amount paid is left out of the data.
            var emailData = new Dictionary<string, string>
            {
                { "purchaser_name", purchaserDisplayName },
                { "recipient_name", gift.RecipientName ?? "Valued Customer" },
                { "tier_name", tier.Name },
                { "duration_months", gift.DurationMonths.ToString() },
                { "redemption_code", gift.Code },
                { "expires_at", gift.ExpiresAt.ToString("MMMM dd, yyyy") },
                { "redemption_url", $"https://giftportal.example/redeem/{gift.Code}" },
                { "personal_message", gift.Message ?? "" }
            };

            await _emailService.SendEmailAsync(
                gift.RecipientEmail,
                "You've Received a Gift Subscription!",
                "gift-notification",
                emailData,
                cancellationToken);

            _logger.LogInformation(
                "Gift notification email sent to recipient: {Email}",
                gift.RecipientEmail);
        }
        catch (Exception emailEx)
        {
            _logger.LogError(emailEx,
                "Failed to send gift notification email to: {Email}",
                gift.RecipientEmail);
        }
    }
}
