/*
 * Maps marketplace offers to the MarketplaceOffers table after the shared base setup, with
 * required columns, text limits, lookup indexes and two restrict-delete links. Each offer joins
 * its listing through the listing's Offers collection, while the organization link has no inverse
 * collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

public class MarketplaceOfferConfiguration : BaseEntityConfiguration<MarketplaceOffer>
{
    public override void Configure(EntityTypeBuilder<MarketplaceOffer> builder)
    {
        base.Configure(builder);

        builder.ToTable("MarketplaceOffers");

        builder.Property(mo => mo.OrganizationId).IsRequired();
        builder.Property(mo => mo.ListingId).IsRequired();
        builder.Property(mo => mo.OfferorId).IsRequired();
        builder.Property(mo => mo.OfferAmountCents).IsRequired();
        // Status is saved as its string form rather than a number, so the column holds text.
        builder.Property(mo => mo.Status).IsRequired().HasConversion<string>();
        builder.Property(mo => mo.Message).HasMaxLength(1000);
        builder.Property(mo => mo.SellerResponse).HasMaxLength(1000);
        builder.Property(mo => mo.ExpiresAt).IsRequired();
        // AcceptedAt, RejectedAt and CounterOfferCents get no extra rules; whether they accept
        // null follows their CLR types.
        builder.Property(mo => mo.AcceptedAt);
        builder.Property(mo => mo.RejectedAt);
        builder.Property(mo => mo.CounterOfferCents);
        
        // Indexes
        builder.HasIndex(mo => mo.OrganizationId);
        builder.HasIndex(mo => mo.ListingId);
        builder.HasIndex(mo => mo.OfferorId);
        builder.HasIndex(mo => mo.Status);
        builder.HasIndex(mo => new { mo.Status, mo.ExpiresAt }); // For expired offers cleanup

        // Organization FK
        builder.HasOne(mo => mo.Organization)
            .WithMany()
            .HasForeignKey(mo => mo.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // With Restrict, a listing that still has offers cannot be deleted until those offers are
        // removed.
        builder.HasOne(mo => mo.Listing)
            .WithMany(ml => ml.Offers)
            .HasForeignKey(mo => mo.ListingId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
