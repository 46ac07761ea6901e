/*
 * Maps CarrierAssetPool onto dbo.CarrierAssetPools, recording a count of one asset type for a
 * carrier as of a simulation date, with indexes that skip rows whose DeletedAt is set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;


public class CarrierAssetPoolConfiguration : BaseEntityConfiguration<CarrierAssetPool>
{
    public override void Configure(EntityTypeBuilder<CarrierAssetPool> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierAssetPools", "dbo");

        builder.Property(e => e.CarrierId).IsRequired();
        builder.Property(e => e.AssetType)
               .IsRequired()
               .HasMaxLength(50);
        builder.Property(e => e.AssetCount).IsRequired();
        builder.Property(e => e.EffectiveSimDate).IsRequired();
        builder.Property(e => e.OrganizationId);

        builder.HasOne(e => e.Carrier)
            .WithMany()
            .HasForeignKey(e => e.CarrierId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // This index is not unique, so the same carrier, asset type and date can be stored more
        // than once; it only speeds lookups by that combination.
        builder.HasIndex(e => new { e.CarrierId, e.AssetType, e.EffectiveSimDate })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
