/*
 * Maps referral records to the ReferralTracking table. It implements the configuration interface
 * directly, so it sets its own key, soft-delete query filter and ignored members. The unique index
 * on ReferredOrganizationId has no DeletedAt filter, so a soft-deleted referral still blocks a new
 * one for that organization, even though the query filter hides it from normal reads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ReferralTrackingConfiguration : IEntityTypeConfiguration<ReferralTracking>
{
    public void Configure(EntityTypeBuilder<ReferralTracking> builder)
    {
        builder.ToTable("ReferralTracking");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.StripeSubscriptionId).HasMaxLength(100);
        // Precision 5 with scale 2 allows values up to 999.99. For example, a commission of 12.5
        // is stored as 12.50.
        builder.Property(e => e.CommissionPercent).HasPrecision(5, 2);
        builder.Property(e => e.UserDiscountPercent).HasPrecision(5, 2);
        builder.Property(e => e.InitialPlanName).HasMaxLength(50);
        builder.Property(e => e.ReferralCode).HasMaxLength(50);
        builder.Property(e => e.LandingPage).HasMaxLength(500);
        builder.Property(e => e.UtmSource).HasMaxLength(100);
        builder.Property(e => e.UtmMedium).HasMaxLength(100);
        builder.Property(e => e.UtmCampaign).HasMaxLength(100);

        // Index for creator lookup
        builder.HasIndex(e => new { e.CreatorAccountId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");

        // Index for Stripe webhook lookup
        builder.HasIndex(e => e.StripeSubscriptionId)
            .HasFilter("[StripeSubscriptionId] IS NOT NULL AND [DeletedAt] IS NULL");

        // Unique: one referral per referred org
        builder.HasIndex(e => e.ReferredOrganizationId).IsUnique();

        // Relationships
        builder.HasOne(e => e.ReferredOrganization)
            .WithMany()
            .HasForeignKey(e => e.ReferredOrganizationId)
            .OnDelete(DeleteBehavior.NoAction);

        // When the subscription row is deleted, its referrals stay and their
        // OrganizationSubscriptionId is set to null, so that column must be nullable.
        builder.HasOne(e => e.Subscription)
            .WithMany()
            .HasForeignKey(e => e.OrganizationSubscriptionId)
            .OnDelete(DeleteBehavior.SetNull);

        // Payouts also outlive a deleted referral, with ReferralTrackingId cleared. Only a real
        // delete does this; setting DeletedAt does not.
        builder.HasMany(e => e.Payouts)
            .WithOne(e => e.ReferralTracking)
            .HasForeignKey(e => e.ReferralTrackingId)
            .OnDelete(DeleteBehavior.SetNull);

        // Global query filters
        builder.HasQueryFilter(e => e.DeletedAt == null);

        // Keeps DomainEvents out of the model, so no column or relationship is created for it.
        builder.Ignore(e => e.DomainEvents);
    }
}
