/*
 * Maps CarrierIdentity onto dbo.CarrierIdentities, linking a layout to a carrier over a range of
 * simulation dates, with indexes for layout-and-carrier and organization lookups among rows whose
 * DeletedAt is unset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;


public class CarrierIdentityConfiguration : BaseEntityConfiguration<CarrierIdentity>
{
    public override void Configure(EntityTypeBuilder<CarrierIdentity> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierIdentities", "dbo");

        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.CarrierId).IsRequired();
        builder.Property(e => e.EffectiveFromSimDate).IsRequired();
        // The end date is nullable and is not checked against the start date here, and the
        // layout-carrier index is not unique, so the database does not block overlapping ranges.
        builder.Property(e => e.EffectiveToSimDate);
        builder.Property(e => e.OrganizationId);

        builder.HasOne(e => e.Carrier)
            .WithMany()
            .HasForeignKey(e => e.CarrierId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.LayoutId, e.CarrierId })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
