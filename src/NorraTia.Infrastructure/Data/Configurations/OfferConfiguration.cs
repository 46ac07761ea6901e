/*
 * Maps offers to the Offers table. Each offer is a buyer's amount on a listing, with an optional
 * message, a status, a seller response and a counter amount. Offers are deleted with their listing
 * and reference a buyer without cascading. They carry explicitly named indexes, including a
 * filtered one for pending offers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class OfferConfiguration : BaseEntityConfiguration<Offer>
{
    public override void Configure(EntityTypeBuilder<Offer> builder)
    {
        base.Configure(builder);

        builder.ToTable("Offers");

        builder.Property(o => o.ListingId)
            .IsRequired();

        builder.Property(o => o.BuyerId)
            .IsRequired();

        builder.Property(o => o.OrganizationId)
            .IsRequired();

        // Amount and CounterAmount keep two decimal places with up to sixteen digits before the
        // point, e.g. 1250.75.
        builder.Property(o => o.Amount)
            .IsRequired()
            .HasPrecision(18, 2);

        builder.Property(o => o.Message)
            .HasMaxLength(2000);

        // Status is stored as the enum member's name, capped at 20 characters. The 'Pending'
        // literal in the filtered index below relies on this text form.
        builder.Property(o => o.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(o => o.RespondedAt);

        builder.Property(o => o.SellerResponse)
            .HasMaxLength(2000);

        builder.Property(o => o.CounterAmount)
            .HasPrecision(18, 2);

        // Relationships
        builder.HasOne(o => o.Listing)
            .WithMany(l => l.Offers)
            .HasForeignKey(o => o.ListingId)
            .OnDelete(DeleteBehavior.Cascade);

        // NoAction leaves buyer deletion to the database constraint, which rejects deleting a
        // buyer who still has offers. Deleting a listing, by contrast, cascades to its offers.
        builder.HasOne(o => o.Buyer)
            .WithMany()
            .HasForeignKey(o => o.BuyerId)
            .OnDelete(DeleteBehavior.NoAction);

        // Indexes
        builder.HasIndex(o => o.ListingId)
            .HasDatabaseName("IX_Offers_ListingId");

        builder.HasIndex(o => o.BuyerId)
            .HasDatabaseName("IX_Offers_BuyerId");

        builder.HasIndex(o => o.Status)
            .HasDatabaseName("IX_Offers_Status");

        // This composite index spans every row. IX_Offers_Pending, on the same columns, covers
        // only the subset matched by its filter.
        builder.HasIndex(o => new { o.ListingId, o.Status })
            .HasDatabaseName("IX_Offers_ListingId_Status");

        // The filter keeps only rows with no DeletedAt and a Status text of 'Pending', which keeps
        // the index small for pending-offer lookups per listing. The bracketed names are SQL
        // Server syntax.
        builder.HasIndex(o => new { o.ListingId, o.Status })
            .HasDatabaseName("IX_Offers_Pending")
            .HasFilter("[DeletedAt] IS NULL AND [Status] = 'Pending'");
    }
}
