/*
 * Maps refund requests to the RefundRequests table after the base configuration. It sets required
 * Stripe identifiers, money precision, text limits and lookup indexes. It also links each request
 * to an organization with no navigation property, and that link blocks deleting an organization
 * that still has requests.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RefundRequestConfiguration : BaseEntityConfiguration<RefundRequest>
{
    public override void Configure(EntityTypeBuilder<RefundRequest> builder)
    {
        base.Configure(builder);

        builder.ToTable("RefundRequests");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.UserId)
            .IsRequired()
            .HasMaxLength(450);

        builder.Property(e => e.StripeSubscriptionId)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(e => e.StripePaymentIntentId)
            .HasMaxLength(255);

        builder.Property(e => e.StripeRefundId)
            .HasMaxLength(255);

        builder.Property(e => e.Type)
            .IsRequired();

        // Precision 18 with scale 2 keeps two decimal places, so an amount such as 1250.50 keeps
        // its cents.
        builder.Property(e => e.RequestedAmount)
            .IsRequired()
            .HasPrecision(18, 2);

        builder.Property(e => e.ApprovedAmount)
            .HasPrecision(18, 2);

        // Three characters fit a code such as "usd". EF leaves a null string out of the insert, so
        // a request saved without a currency gets "usd" from the database.
        builder.Property(e => e.Currency)
            .IsRequired()
            .HasMaxLength(3)
            .HasDefaultValue("usd");

        builder.Property(e => e.Status)
            .IsRequired();

        builder.Property(e => e.Reason)
            .IsRequired();

        builder.Property(e => e.ReasonDetails)
            .HasMaxLength(2000);

        builder.Property(e => e.AdminNotes)
            .HasMaxLength(2000);

        builder.Property(e => e.ApprovedByUserId)
            .HasMaxLength(450);

        builder.Property(e => e.RetentionOfferMade)
            .HasMaxLength(500);

        // Indexes for efficient queries
        builder.HasIndex(e => e.OrganizationId);

        // This index and the OrganizationId index also cover soft-deleted rows. The filtered
        // composite index below only serves queries on rows without DeletedAt.
        builder.HasIndex(e => e.Status);

        builder.HasIndex(e => new { e.OrganizationId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.UserId);

        // Requests with no StripeRefundId yet are kept out of this index by the filter.
        builder.HasIndex(e => e.StripeRefundId)
            .HasFilter("[StripeRefundId] IS NOT NULL");

        // Organization FK without navigation; deleting an organization is restricted
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
