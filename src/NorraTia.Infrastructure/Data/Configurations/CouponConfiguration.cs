/*
 * Maps Coupon onto the Coupons table. Each coupon belongs to one required Organization, which
 * cannot be deleted while the coupon exists. The coupon owns its Redemptions, which are deleted
 * along with it. Code and StripeCouponId are unique across every row and every organization,
 * soft-deleted ones included.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class CouponConfiguration : BaseEntityConfiguration<Coupon>
{
    public override void Configure(EntityTypeBuilder<Coupon> builder)
    {
        base.Configure(builder);

        builder.ToTable("Coupons");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.StripeCouponId)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(e => e.Code)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.Description)
            .HasMaxLength(1000);

        builder.Property(e => e.Type)
            .IsRequired();

        // Precision 18 with scale 2 keeps two decimals, so a value of 12.345 is stored rounded to
        // two places.
        builder.Property(e => e.DiscountValue)
            .IsRequired()
            .HasPrecision(18, 2);

        builder.Property(e => e.Duration)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.EligiblePlans)
            .HasMaxLength(500);

        builder.Property(e => e.CampaignSource)
            .HasMaxLength(200);

        builder.Property(e => e.GeographicRestriction)
            .HasMaxLength(100);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        // This index has no DeletedAt filter, so a soft-deleted coupon still holds its code and a
        // new coupon cannot reuse it.
        builder.HasIndex(e => e.Code).IsUnique();
        builder.HasIndex(e => e.StripeCouponId).IsUnique();
        // Only live rows are indexed here, which keeps per-organization active-coupon lookups
        // small.
        builder.HasIndex(e => new { e.OrganizationId, e.IsActive })
            .HasFilter("[DeletedAt] IS NULL");

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The cascade runs only on a real row delete. Setting DeletedAt is an update, so
        // soft-deleted coupons keep their redemptions.
        builder.HasMany(e => e.Redemptions)
            .WithOne(r => r.Coupon)
            .HasForeignKey(r => r.CouponId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
