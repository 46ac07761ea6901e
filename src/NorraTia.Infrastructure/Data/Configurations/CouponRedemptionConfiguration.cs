/*
 * Maps coupon redemptions to the CouponRedemptions table after the shared base configuration runs.
 * Every column it touches is marked required, and redemptions are indexed for lookup by coupon, by
 * user, or by both together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for the CouponRedemption entity.
/// </summary>
public class CouponRedemptionConfiguration : BaseEntityConfiguration<CouponRedemption>
{
    /// <summary>
    /// Configures the CouponRedemption entity model.
    /// </summary>
    public override void Configure(EntityTypeBuilder<CouponRedemption> builder)
    {
        base.Configure(builder);

        builder.ToTable("CouponRedemptions");

        builder.Property(e => e.CouponId)
            .IsRequired();

        builder.Property(e => e.UserId)
            .IsRequired()
            .HasMaxLength(450);

        builder.Property(e => e.StripeSubscriptionId)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(e => e.RedeemedAt)
            .IsRequired();

        // Precision 18 with scale 2 keeps two decimal places and up to sixteen digits before the
        // point.
        builder.Property(e => e.DiscountAmount)
            .IsRequired()
            .HasPrecision(18, 2);

        builder.HasIndex(e => e.CouponId);
        builder.HasIndex(e => e.UserId);
        // The pair index is not unique, so the database accepts more than one redemption row for
        // the same coupon and user.
        builder.HasIndex(e => new { e.CouponId, e.UserId });
    }
}
