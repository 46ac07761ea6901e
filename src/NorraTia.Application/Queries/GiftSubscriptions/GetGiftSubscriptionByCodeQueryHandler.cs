/*
 * Turns a gift subscription code into a display-ready summary. The handler uppercases the code and
 * loads the gift. It then loads the purchaser and the subscription plan separately, plus the
 * claiming user if the gift was claimed, all without change tracking. String fields on the gift
 * are converted to enums, and missing related rows fall back to defaults instead of failing. It
 * returns null when no gift matches the code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.GiftSubscriptions;

public class GetGiftSubscriptionByCodeQueryHandler : IQueryHandler<GetGiftSubscriptionByCodeQuery, GetGiftSubscriptionByCodeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetGiftSubscriptionByCodeQueryHandler> _logger;

    public GetGiftSubscriptionByCodeQueryHandler(
        IApplicationDbContext context,
        ILogger<GetGiftSubscriptionByCodeQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetGiftSubscriptionByCodeResult?> HandleAsync(
        GetGiftSubscriptionByCodeQuery query,
        CancellationToken cancellationToken)
    {
        // Uppercasing first means the lookup and the logs use the same form, so input 'gift-abc'
        // is compared as 'GIFT-ABC'.
        var normalizedCode = query.Code.ToUpperInvariant();

        _logger.LogInformation("Retrieving gift subscription by code: {Code}", normalizedCode);

        var gift = await _context.GiftSubscriptions
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Code == normalizedCode, cancellationToken);

        if (gift == null)
        {
            _logger.LogWarning("Gift subscription not found: {Code}", normalizedCode);
            return null;
        }

        // Get purchaser details
        var purchaser = await _context.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == gift.PurchaserId, cancellationToken);

        // Get tier details
        var tier = await _context.SubscriptionPlans
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == gift.TierId, cancellationToken);

        // Get claimer details if claimed
        ApplicationUser? claimedBy = null;
        // The claimer lookup is skipped for unclaimed gifts, which leaves ClaimedByName null in
        // the result.
        if (gift.ClaimedBy != null)
        {
            claimedBy = await _context.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == gift.ClaimedBy.Value, cancellationToken);
        }

        _logger.LogInformation(
            "Gift subscription found: Id={Id}, Status={Status}, Tier={Tier}",
            gift.Id,
            gift.Status,
            tier?.Name ?? "Unknown");

        // Any status text other than the four listed, including unexpected values, maps to
        // Canceled.
        var status = gift.Status switch
        {
            "Pending" => GiftSubscriptionStatus.Pending,
            "Claimed" => GiftSubscriptionStatus.Claimed,
            "Expired" => GiftSubscriptionStatus.Expired,
            "Refunded" => GiftSubscriptionStatus.Refunded,
            _ => GiftSubscriptionStatus.Canceled
        };

        // The gift's stored PurchaserName wins. Otherwise the user's first and last names are
        // joined and trimmed, so 'Ann' with an empty last name gives 'Ann'. With no user row the
        // name becomes 'A Friend'.
        var purchaserName = gift.PurchaserName ??
            (purchaser != null ? $"{purchaser.FirstName} {purchaser.LastName}".Trim() : "A Friend");

        // Only the exact text 'Monthly' gives a monthly interval, and every other value, including
        // null, is reported as yearly. A missing plan gives TierName 'Unknown'.
        return new GetGiftSubscriptionByCodeResult
        {
            Id = gift.Id,
            Code = gift.Code,
            Status = status,
            RecipientEmail = gift.RecipientEmail,
            RecipientName = gift.RecipientName,
            PurchaserName = purchaserName,
            PersonalMessage = gift.Message,
            TierName = tier?.Name ?? "Unknown",
            BillingInterval = gift.BillingInterval == "Monthly"
                ? Domain.Entities.BillingInterval.Monthly
                : Domain.Entities.BillingInterval.Yearly,
            DurationMonths = gift.DurationMonths,
            AmountPaid = gift.AmountPaid,
            PurchasedAt = gift.PurchasedAt,
            ExpiresAt = gift.ExpiresAt,
            ClaimedAt = gift.ClaimedAt,
            ClaimedByName = claimedBy != null ? $"{claimedBy.FirstName} {claimedBy.LastName}".Trim() : null,
            IsRefunded = gift.IsRefunded,
            RefundedAt = gift.RefundedAt
        };
    }
}
