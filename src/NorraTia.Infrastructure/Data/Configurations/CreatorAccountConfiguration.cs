/*
 * Maps creator accounts to the CreatorAccounts table with their own key, bounding text columns,
 * giving the two percentages database defaults and adding indexes that mostly skip soft-deleted
 * rows. It links the creator to its organization, Stripe account, platform links, referrals and
 * payouts under differing delete rules, and a global filter keeps rows with DeletedAt set out of
 * normal queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="CreatorAccount"/>.
/// </summary>
public class CreatorAccountConfiguration : IEntityTypeConfiguration<CreatorAccount>
{
    public void Configure(EntityTypeBuilder<CreatorAccount> builder)
    {
        builder.ToTable("CreatorAccounts");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.DisplayName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.Email)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.Bio)
            .HasMaxLength(2000);

        builder.Property(e => e.ContentFocus)
            .HasMaxLength(500);

        builder.Property(e => e.WhyJoin)
            .HasMaxLength(2000);

        builder.Property(e => e.HowHeardAboutUs)
            .HasMaxLength(200);

        builder.Property(e => e.WebsiteUrl)
            .HasMaxLength(500);

        builder.Property(e => e.RejectionReason)
            .HasMaxLength(1000);

        builder.Property(e => e.ReviewNotes)
            .HasMaxLength(2000);

        builder.Property(e => e.ReferralCode)
            .HasMaxLength(50);

        builder.Property(e => e.StripeCouponId)
            .HasMaxLength(100);

        builder.Property(e => e.StripePromotionCodeId)
            .HasMaxLength(100);

        // Scale 2 in precision 5 allows values up to 999.99. EF leaves out a value equal to the
        // CLR default on insert, so a creator saved with 0 gets 30.00 from the database.
        builder.Property(e => e.CommissionPercent)
            .HasPrecision(5, 2)
            .HasDefaultValue(30.00m);

        builder.Property(e => e.ReferralDiscountPercent)
            .HasPrecision(5, 2)
            .HasDefaultValue(10.00m);

        // Indexes
        builder.HasIndex(e => e.UserId)
            .IsUnique();

        // Unlike the UserId index, which also counts deleted accounts, this one skips deleted
        // accounts and null codes. A deleted creator's code can therefore be reused, and many
        // accounts may lack one.
        builder.HasIndex(e => e.ReferralCode)
            .IsUnique()
            .HasFilter("[ReferralCode] IS NOT NULL AND [DeletedAt] IS NULL");

        builder.HasIndex(e => e.Status)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        // Relationships
        builder.HasOne(e => e.Organization)
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.NoAction);

        // Deleting a Stripe account clears this link. NoAction on the organization makes the
        // database refuse to delete an organization that creators still reference.
        builder.HasOne(e => e.StripeAccount)
            .WithMany()
            .HasForeignKey(e => e.StripeConnectedAccountId)
            .OnDelete(DeleteBehavior.SetNull);

        // Links go with a hard-deleted creator, but NoAction on referrals and payouts makes such a
        // delete fail while any of them remain.
        builder.HasMany(e => e.PlatformLinks)
            .WithOne(e => e.Creator)
            .HasForeignKey(e => e.CreatorAccountId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.Referrals)
            .WithOne(e => e.Creator)
            .HasForeignKey(e => e.CreatorAccountId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasMany(e => e.Payouts)
            .WithOne(e => e.Creator)
            .HasForeignKey(e => e.CreatorAccountId)
            .OnDelete(DeleteBehavior.NoAction);

        // Global soft-delete filter
        builder.HasQueryFilter(e => e.DeletedAt == null);

        builder.Ignore(e => e.DomainEvents);
    }
}
