/*
 * Records a single use of a coupon against a Stripe subscription, with the user and the discount
 * applied. Creating one does not change Coupon.CurrentRedemptions, which moves only through
 * Coupon.RecordRedemption.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class CouponRedemption : BaseEntity
{
    public Guid CouponId { get; private set; }
    public virtual Coupon Coupon { get; private set; } = null!;
    
    public string UserId { get; private set; } = string.Empty;
    public string StripeSubscriptionId { get; private set; } = string.Empty;
    
    public DateTime RedeemedAt { get; private set; }
    public decimal DiscountAmount { get; private set; }
    
    /// <summary>
    /// RedeemedAt and CreatedAt are both set to the current UTC time at creation.
    /// </summary>
    public static CouponRedemption Create(Guid couponId, string userId, string stripeSubscriptionId, decimal discountAmount)
    {
        return new CouponRedemption
        {
            CouponId = couponId,
            UserId = userId,
            StripeSubscriptionId = stripeSubscriptionId,
            RedeemedAt = DateTime.UtcNow,
            DiscountAmount = discountAmount,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
