using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.GiftSubscriptions;

/// <summary>
/// Command to claim a gift subscription using a redemption code
/// </summary>
public class ClaimGiftSubscriptionCommand : ICommand<ClaimGiftSubscriptionResult>
{
    /// <summary>
    /// 16-character redemption code (e.g., GIFT-XXXX-XXXX-XXXX)
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// User ID of the person claiming the gift
    /// </summary>
    public required Guid ClaimedBy { get; init; }

    /// <summary>
    /// Organization ID where the subscription will be activated
    /// </summary>
    public required Guid OrganizationId { get; init; }
}

/// <summary>
/// Result from claiming a gift subscription
/// </summary>
public class ClaimGiftSubscriptionResult
{
    /// <summary>
    /// Gift subscription ID
    /// </summary>
    public required Guid GiftSubscriptionId { get; init; }

    /// <summary>
    /// Created subscription ID
    /// </summary>
    public required Guid SubscriptionId { get; init; }

    /// <summary>
    /// Subscription tier name
    /// </summary>
    public required string TierName { get; init; }

    /// <summary>
    /// Duration in months
    /// </summary>
    public required int DurationMonths { get; init; }

    /// <summary>
    /// Subscription start date
    /// </summary>
    public required DateTime SubscriptionStartDate { get; init; }

    /// <summary>
    /// Subscription end date
    /// </summary>
    public required DateTime SubscriptionEndDate { get; init; }
}

/// <summary>
/// Handler for ClaimGiftSubscriptionCommand
/// </summary>
public class ClaimGiftSubscriptionCommandHandler : ICommandHandler<ClaimGiftSubscriptionCommand, ClaimGiftSubscriptionResult>
{
    /// <summary>
    /// Each lookup, Stripe call and save goes through these, so the handler has no state of its own
    /// between calls.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<ClaimGiftSubscriptionCommandHandler> _logger;
    private readonly IEmailService _emailService;

    public ClaimGiftSubscriptionCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<ClaimGiftSubscriptionCommandHandler> logger,
        IEmailService emailService)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
        _emailService = emailService;
    }

    /// <summary>
    /// Validation runs before any Stripe call so that a bad code, a used gift, a missing user, tier
    /// or organization, or an existing subscription fails without billing side effects. Every
    /// rejection is an InvalidOperationException whose message is meant for the user.
    /// </summary>
    public async Task<ClaimGiftSubscriptionResult> HandleAsync(
        ClaimGiftSubscriptionCommand command,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Claiming gift subscription: Code={Code}, ClaimedBy={ClaimedBy}, Organization={OrganizationId}",
            command.Code,
            command.ClaimedBy,
            command.OrganizationId);

        // Step 1: Find gift subscription by code
        var gift = await _context.GiftSubscriptions
            .FirstOrDefaultAsync(g => g.Code == command.Code.ToUpperInvariant(), cancellationToken);

        // The code is upper-cased before the lookup, so stored codes must be upper case for any
        // match; lower-case input still finds them.
        if (gift == null)
        {
            _logger.LogWarning("Gift subscription not found: Code={Code}", command.Code);
            throw new InvalidOperationException($"Invalid gift code: {command.Code}");
        }

        // Step 2: Validate gift status = Pending
        if (gift.Status != "Pending")
        {
            _logger.LogWarning(
                "Gift subscription cannot be claimed: Code={Code}, Status={Status}",
                command.Code,
                gift.Status);

            // Only Pending gifts reach the checks below; an unknown status still gets a readable
            // message rather than a bare failure.
            var statusMessage = gift.Status switch
            {
                "Claimed" => $"This gift has already been redeemed on {gift.ClaimedAt:MMMM dd, yyyy}",
                "Expired" => "This gift has expired and can no longer be redeemed",
                "Cancelled" => "This gift has been cancelled and can no longer be redeemed",
                _ => $"This gift cannot be redeemed (Status: {gift.Status})"
            };

            throw new InvalidOperationException(statusMessage);
        }

        // Step 3: Validate not expired
        if (gift.ExpiresAt < DateTime.UtcNow)
        {
            // The state change is saved before the throw, so the gift stays Expired even though
            // the claim fails; a later attempt then fails on the Pending check.
            gift.Expire();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogWarning(
                "Gift subscription expired: Code={Code}, ExpiresAt={ExpiresAt}",
                command.Code,
                gift.ExpiresAt);

            throw new InvalidOperationException($"This gift expired on {gift.ExpiresAt:MMMM dd, yyyy}");
        }

        // Step 4: Get claimer user
        var claimer = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == command.ClaimedBy, cancellationToken);

        if (claimer == null)
        {
            _logger.LogError("Claimer not found: {ClaimedBy}", command.ClaimedBy);
            throw new InvalidOperationException($"User not found: {command.ClaimedBy}");
        }

        // Step 5: Get subscription tier
        var tier = await _context.SubscriptionPlans
            .FirstOrDefaultAsync(p => p.Id == gift.TierId, cancellationToken);

        if (tier == null)
        {
            _logger.LogError("Tier not found: {TierId}", gift.TierId);
            throw new InvalidOperationException($"Subscription tier not found: {gift.TierId}");
        }

        // Step 6: Get organization
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == command.OrganizationId, cancellationToken);

        if (organization == null)
        {
            _logger.LogError("Organization not found: {OrganizationId}", command.OrganizationId);
            throw new InvalidOperationException($"Organization not found: {command.OrganizationId}");
        }

        // Step 7: Check if organization already has active subscription (prevent duplicates)
        var existingSubscription = await _context.OrganizationSubscriptions
            .FirstOrDefaultAsync(s =>
                s.OrganizationId == command.OrganizationId &&
                (s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Trialing),
                cancellationToken);

        // Active and Trialing both count as current, so a gift cannot stack on a trial; other
        // statuses such as cancelled do not block the claim.
        if (existingSubscription != null)
        {
            _logger.LogWarning(
                "Organization already has active subscription: Organization={OrganizationId}, Subscription={SubscriptionId}",
                command.OrganizationId,
                existingSubscription.Id);

            throw new InvalidOperationException(
                "This organization already has an active subscription. " +
                "Please cancel or let the current subscription expire before redeeming a gift.");
        }

        // Step 8: Ensure Stripe customer exists
        if (string.IsNullOrEmpty(organization.StripeCustomerId))
        {
            // The organization email is preferred and the claimer's is the fallback; the
            // null-forgiving operator assumes the claimer always has an email.
            var customerId = await _stripeService.CreateCustomerAsync(
                organization.Email ?? claimer.Email!,
                organization.Name,
                new Dictionary<string, string>
                {
                    { "OrganizationId", organization.Id.ToString() },
                    { "GiftCode", gift.Code }
                },
                cancellationToken);

            organization.SetStripeCustomerId(customerId);
            // Saved at once so that, if a later step throws, a retry reuses this customer instead
            // of creating another in Stripe.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created Stripe customer for organization: {OrganizationId}, CustomerId={CustomerId}",
                organization.Id,
                customerId);
        }

        // Step 9: Create Stripe prepaid subscription with coupon
        // NOTE: For prepaid subscriptions, we use a coupon with duration matching gift.DurationMonths
        // This ensures the customer gets the full duration for one payment
        var stripePriceId = gift.BillingInterval == "Monthly"
            ? tier.StripeMonthlyPriceId
            : tier.StripeAnnualPriceId;

        // Any interval other than "Monthly" selects the annual price, so an unexpected interval
        // string falls through to annual.
        if (string.IsNullOrEmpty(stripePriceId))
        {
            _logger.LogError(
                "Stripe price ID not configured: Tier={TierId}, Interval={Interval}",
                gift.TierId,
                gift.BillingInterval);

            throw new InvalidOperationException(
                $"Stripe price ID not configured for tier: {tier.Name} ({gift.BillingInterval})");
        }

        // For gift subscriptions, we create a FREE subscription that lasts for the prepaid duration
        // Since the purchaser already paid upfront, the claimer gets the subscription at no additional cost
        // We use a 100% off coupon with repeating duration matching the gift duration months
        var couponDescription = $"Gift Redemption: {gift.Code}";
        // A 100% coupon repeating for DurationMonths makes the first DurationMonths invoices free;
        // for example, 6 gives six free monthly invoices on a monthly price. A new coupon is
        // created on every claim, tagged with the gift code. An anonymous purchaser is stored as
        // an empty PurchaserId in the metadata.
        var couponServiceId = await _stripeService.CreateCouponAsync(
            percentOff: 100, // 100% off - gift already paid upfront
            duration: "repeating",
            name: couponDescription,
            durationInMonths: gift.DurationMonths,
            metadata: new Dictionary<string, string>
            {
                { "GiftCode", gift.Code },
                { "PurchaserId", gift.PurchaserId?.ToString() ?? string.Empty }
            },
            cancellationToken: cancellationToken);

        // Create subscription with the coupon applied
        var subscriptionMetadata = new Dictionary<string, string>
        {
            { "GiftCode", gift.Code },
            { "GiftDurationMonths", gift.DurationMonths.ToString() },
            { "OrganizationId", organization.Id.ToString() }
        };

        // StripeCustomerId is non-null here because the previous step sets it whenever it was
        // empty. The Stripe subscription exists before anything is saved locally, so a failure in
        // the final save leaves it in Stripe with no matching row.
        var stripeSubscriptionId = await _stripeService.CreateSubscriptionAsync(
            organization.StripeCustomerId!,
            stripePriceId,
            couponServiceId,
            subscriptionMetadata,
            cancellationToken);

        _logger.LogInformation(
            "Created Stripe prepaid subscription: StripeSubscriptionId={StripeSubscriptionId}, Duration={Duration}mo",
            stripeSubscriptionId,
            gift.DurationMonths);

        // Step 10: Create OrganizationSubscription entity
        var subscription = OrganizationSubscription.Create(
            organizationId: command.OrganizationId,
            subscriptionPlanId: gift.TierId,
            billingInterval: gift.BillingInterval == "Monthly" ? BillingInterval.Monthly : BillingInterval.Annual,
            trialEndDate: null, // No trial for gifts
            planType: tier.PlanType);

        // Activate immediately (no trial for gifts)
        subscription.Activate(
            stripeSubscriptionId: stripeSubscriptionId);

        // Add subscription to context
        _context.OrganizationSubscriptions.Add(subscription);

        // Step 11: Mark gift subscription as claimed (links to created subscription)
        gift.Claim(command.ClaimedBy, subscription.Id);

        // Step 12: Save all changes
        await _context.SaveChangesAsync(cancellationToken);

        // The gift and the new subscription are saved in one SaveChangesAsync, so the claim and
        // its subscription are committed together.
        _logger.LogInformation(
            "Gift subscription claimed successfully: GiftId={GiftId}, SubscriptionId={SubscriptionId}",
            gift.Id,
            subscription.Id);

        // Step 13: Send confirmation email to claimer
        await SendClaimConfirmationEmailAsync(claimer, gift, subscription, cancellationToken);

        // Step 14: Send notification email to purchaser
        await SendPurchaserNotificationEmailAsync(gift, claimer, subscription, cancellationToken);

        // Step 15: Return result
        var subscriptionEndDate = DateTime.UtcNow.AddMonths(gift.DurationMonths);

        // Both dates come from fresh DateTime.UtcNow reads, so start, end and the date in the
        // email can differ by the time the emails took; the end is start plus DurationMonths (for
        // example, claimed 31 Jan for 1 month gives 28 or 29 Feb).
        return new ClaimGiftSubscriptionResult
        {
            GiftSubscriptionId = gift.Id,
            SubscriptionId = subscription.Id,
            TierName = tier.Name,
            DurationMonths = gift.DurationMonths,
            SubscriptionStartDate = DateTime.UtcNow,
            SubscriptionEndDate = subscriptionEndDate
        };
    }

    /// <summary>
    /// Sends confirmation email to the claimer
    /// </summary>
    private async Task SendClaimConfirmationEmailAsync(
        ApplicationUser claimer,
        GiftSubscription gift,
        OrganizationSubscription subscription,
        CancellationToken cancellationToken)
    {
        // Both email helpers swallow every exception, because the claim is already committed by
        // the time they run.
        try
        {
            // Get purchaser info
            var purchaser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == gift.PurchaserId, cancellationToken);

            // Get tier info
            var tier = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.Id == gift.TierId, cancellationToken);

            // The end date is worked out again here from the current time, not taken from the
            // result, so it can fall on a different day near midnight UTC.
            var emailData = new Dictionary<string, string>
            {
                { "claimer_name", $"{claimer.FirstName} {claimer.LastName}".Trim() },
                { "tier_name", tier?.Name ?? "Subscription" },
                { "duration_months", gift.DurationMonths.ToString() },
                { "subscription_end_date", DateTime.UtcNow.AddMonths(gift.DurationMonths).ToString("MMMM dd, yyyy") },
                { "purchaser_name", purchaser != null ? $"{purchaser.FirstName} {purchaser.LastName}".Trim() : "A Friend" },
                { "personal_message", gift.Message ?? "" }
            };

            await _emailService.SendEmailAsync(
                to: claimer.Email!,
                subject: "Gift Subscription Claimed Successfully",
                templateName: "gift-claim-confirmation",
                model: emailData,
                cancellationToken: cancellationToken);

            _logger.LogInformation(
                "Gift claim confirmation email sent to claimer: {Email}",
                claimer.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to send gift claim confirmation email to: {Email}",
                claimer.Email);
            // Don't throw - email failures shouldn't fail the gift claim
        }
    }

    /// <summary>
    /// Sends notification email to the purchaser that their gift was claimed
    /// </summary>
    private async Task SendPurchaserNotificationEmailAsync(
        GiftSubscription gift,
        ApplicationUser claimer,
        OrganizationSubscription subscription,
        CancellationToken cancellationToken)
    {
        try
        {
            // Get purchaser
            var purchaser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == gift.PurchaserId, cancellationToken);

            // Get tier info
            var tier = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.Id == gift.TierId, cancellationToken);

            // A gift bought without a logged-in user has no purchaser record, so no notification
            // is sent; the lookups above still run first.
            if (purchaser == null)
            {
                _logger.LogWarning(
                    "Cannot send purchaser notification - purchaser not found: {PurchaserId}",
                    gift.PurchaserId);
                return;
            }

            // ClaimedAt is read with the null-forgiving operator; it relies on Claim having set it
            // before this runs, and if it is null the catch below swallows the error.
            var emailData = new Dictionary<string, string>
            {
                { "purchaser_name", $"{purchaser.FirstName} {purchaser.LastName}".Trim() },
                { "claimer_name", $"{claimer.FirstName} {claimer.LastName}".Trim() },
                { "recipient_email", gift.RecipientEmail },
                { "tier_name", tier?.Name ?? "Subscription" },
                { "duration_months", gift.DurationMonths.ToString() },
                { "claimed_at", gift.ClaimedAt!.Value.ToString("MMMM dd, yyyy") }
            };

            await _emailService.SendEmailAsync(
                to: purchaser.Email!,
                subject: "Your Gift Subscription Has Been Claimed",
                templateName: "gift-claimed-notification",
                model: emailData,
                cancellationToken: cancellationToken);

            _logger.LogInformation(
                "Gift claimed notification sent to purchaser: {Email}",
                purchaser.Email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to send gift claimed notification to purchaser: {PurchaserId}",
                gift.PurchaserId);
            // Don't throw - email failures shouldn't fail the gift claim
        }
    }
}
