/*
 * Records one redemption of a promotional code: which code, which user, which subscription and how
 * much discount was applied, stamped with UsedAt in UTC. Create rejects empty ids and negative
 * amounts, and all setters are private.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.SharedKernel;

public class PromotionalCodeUsage : BaseEntity
{
    public Guid CodeId { get; private set; }
    /// <summary>
    /// Filled from Create's userId parameter.
    /// </summary>
    public Guid UsedBy { get; private set; }
    public Guid SubscriptionId { get; private set; }
    public decimal DiscountAmount { get; private set; }
    public DateTime UsedAt { get; private set; }

    private PromotionalCodeUsage() { }

    public static PromotionalCodeUsage Create(
        Guid codeId,
        Guid userId,
        Guid subscriptionId,
        decimal discountAmount)
    {
        if (codeId == Guid.Empty)
            throw new ArgumentException("Code ID cannot be empty", nameof(codeId));

        if (userId == Guid.Empty)
            throw new ArgumentException("User ID cannot be empty", nameof(userId));

        if (subscriptionId == Guid.Empty)
            throw new ArgumentException("Subscription ID cannot be empty", nameof(subscriptionId));

        // Zero passes, so a redemption with no monetary discount can still be recorded.
        if (discountAmount < 0)
            throw new ArgumentException("Discount amount cannot be negative", nameof(discountAmount));

        return new PromotionalCodeUsage
        {
            Id = Guid.NewGuid(),
            CodeId = codeId,
            UsedBy = userId,
            SubscriptionId = subscriptionId,
            DiscountAmount = discountAmount,
            UsedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }
}
