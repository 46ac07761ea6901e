/*
 * Maps special waybills. Each waybill is tied to an organization and a car card, and links to
 * origin and destination industries. All four foreign keys use Restrict, so a referenced
 * organization, car card or industry cannot be deleted while a waybill points to it. A global
 * query filter hides soft-deleted waybills from queries on this entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class SpecialWaybillConfiguration : BaseEntityConfiguration<SpecialWaybill>
{
    public override void Configure(EntityTypeBuilder<SpecialWaybill> builder)
    {
        base.Configure(builder);

        builder.ToTable("SpecialWaybills");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.CarCardId).IsRequired();
        builder.Property(e => e.Commodity).HasMaxLength(100);
        builder.Property(e => e.Reason).HasMaxLength(200);
        builder.Property(e => e.IssuedAt).IsRequired();

        builder.HasIndex(e => e.OrganizationId);
        // CarCardId leads this index, so a car's waybills can be found first and then narrowed by
        // CompletedAt, for example those where CompletedAt is still null.
        builder.HasIndex(e => new { e.CarCardId, e.CompletedAt });

        builder.HasOne(e => e.Organization)
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.CarCard)
            .WithMany()
            .HasForeignKey(e => e.CarCardId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.OriginIndustry)
            .WithMany()
            .HasForeignKey(e => e.OriginIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.DestinationIndustry)
            .WithMany()
            .HasForeignKey(e => e.DestinationIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        // This filter applies to every LINQ query on SpecialWaybill unless IgnoreQueryFilters is
        // called.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
