/*
 * Maps marketplace purchases to the MarketplacePurchases table, with required cent amounts,
 * bounded Stripe and shipping text fields, a restrict-delete link to the listing and indexes on
 * listing, buyer and completion time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

public class MarketplacePurchaseConfiguration : IEntityTypeConfiguration<MarketplacePurchase>
{
    public void Configure(EntityTypeBuilder<MarketplacePurchase> builder)
    {
        builder.ToTable("MarketplacePurchases");
        
        // This class implements IEntityTypeConfiguration directly instead of extending the base
        // configuration, so the key is declared here.
        builder.HasKey(mp => mp.Id);
        
        builder.Property(mp => mp.TotalAmountCents).IsRequired();
        builder.Property(mp => mp.PlatformFeeCents).IsRequired();
        builder.Property(mp => mp.SellerPayoutCents).IsRequired();
        builder.Property(mp => mp.Status).IsRequired();
        
        builder.Property(mp => mp.StripePaymentIntentId).HasMaxLength(100);
        builder.Property(mp => mp.StripeTransferId).HasMaxLength(100);
        builder.Property(mp => mp.TrackingNumber).HasMaxLength(100);
        builder.Property(mp => mp.TrackingCarrier).HasMaxLength(50);
        
        // Unlike offers, this link has no inverse collection on the listing, and Restrict blocks
        // deleting a listing that has purchases.
        builder.HasOne(mp => mp.Listing)
            .WithMany()
            .HasForeignKey(mp => mp.ListingId)
            .OnDelete(DeleteBehavior.Restrict);
            
        builder.HasIndex(mp => mp.ListingId);
        builder.HasIndex(mp => mp.BuyerId);
        builder.HasIndex(mp => mp.CompletedAt);
    }
}
