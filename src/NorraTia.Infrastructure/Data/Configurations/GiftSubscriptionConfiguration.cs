/*
 * Maps gift subscriptions to the GiftSubscriptions table: purchaser, recipient, tier and price
 * details, a claim code, optional claim fields and audit times. The database fills the key and
 * timestamps, enforces code uniqueness, and links purchaser, claiming user and tier to their
 * tables without cascading deletes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity configuration for GiftSubscription entity.
/// </summary>
public class GiftSubscriptionConfiguration : IEntityTypeConfiguration<GiftSubscription>
{
    public void Configure(EntityTypeBuilder<GiftSubscription> builder)
    {
        builder.ToTable("GiftSubscriptions");
        builder.HasKey(gs => gs.Id);
        // NEWSEQUENTIALID() is a SQL Server function returning increasing GUIDs; it fills Id only
        // when the insert sends none.
        builder.Property(gs => gs.Id).HasDefaultValueSql("NEWSEQUENTIALID()").IsRequired();

        // Purchaser
        builder.Property(gs => gs.PurchaserId).IsRequired();

        // Recipient
        builder.Property(gs => gs.RecipientEmail).IsRequired().HasMaxLength(255);
        builder.Property(gs => gs.RecipientName).HasMaxLength(255);

        // Subscription details
        builder.Property(gs => gs.TierId).IsRequired();
        builder.Property(gs => gs.BillingInterval).IsRequired().HasMaxLength(20);
        builder.Property(gs => gs.DurationMonths).IsRequired();
        builder.Property(gs => gs.PriceId).IsRequired().HasMaxLength(100);
        // decimal(10,2) keeps two decimal places and up to eight integer digits, so 49.99 is exact
        // and 99999999.99 is the ceiling.
        builder.Property(gs => gs.AmountPaid).IsRequired().HasColumnType("decimal(10,2)");
        // The database writes Pending only when EF Core omits Status from the insert, which
        // happens when the property is null.
        builder.Property(gs => gs.Status).IsRequired().HasMaxLength(50).HasDefaultValue("Pending");

        // Claim Code
        builder.Property(gs => gs.Code).IsRequired().HasMaxLength(50);
        builder.Property(gs => gs.Message).HasMaxLength(500);
        builder.Property(gs => gs.ClaimedAt).IsRequired(false);
        builder.Property(gs => gs.ClaimedBy).IsRequired(false);
        builder.Property(gs => gs.ExpiresAt).IsRequired();

        // Stripe Integration
        builder.Property(gs => gs.StripePaymentIntentId).HasMaxLength(100);

        // Audit
        builder.Property(gs => gs.CreatedAt).IsRequired().HasDefaultValueSql("SYSUTCDATETIME()");
        // Both timestamps fall back to the SQL Server UTC clock when the insert supplies no value.
        builder.Property<DateTime?>(gs => gs.UpdatedAt).IsRequired().HasDefaultValueSql("SYSUTCDATETIME()");

        // Unique Indexes
        builder.HasIndex(gs => gs.Code)
            .IsUnique()
            .HasDatabaseName("IX_GiftSubscriptions_Code");

        // Performance Indexes
        builder.HasIndex(gs => gs.RecipientEmail)
            .HasDatabaseName("IX_GiftSubscriptions_RecipientEmail");

        builder.HasIndex(gs => gs.Status)
            .HasDatabaseName("IX_GiftSubscriptions_Status");

        builder.HasIndex(gs => gs.PurchaserId)
            .HasDatabaseName("IX_GiftSubscriptions_PurchaserId");

        builder.HasIndex(gs => gs.ClaimedBy)
            .HasDatabaseName("IX_GiftSubscriptions_ClaimedBy");

        // Foreign Keys
        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(gs => gs.PurchaserId)
            .OnDelete(DeleteBehavior.NoAction)
            .HasConstraintName("FK_GiftSubscriptions_Purchaser");

        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(gs => gs.ClaimedBy)
            .OnDelete(DeleteBehavior.NoAction)
            .HasConstraintName("FK_GiftSubscriptions_ClaimedBy");

        builder.HasOne<SubscriptionPlan>()
            .WithMany()
            .HasForeignKey(gs => gs.TierId)
            .OnDelete(DeleteBehavior.NoAction)
            .HasConstraintName("FK_GiftSubscriptions_Tier");
    }
}
