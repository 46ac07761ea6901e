/*
 * Maps CarrierCorridor onto dbo.CarrierCorridors. Each row ties a carrier to an origin and
 * destination node with a mode, a daily capacity and an era range, and its indexes serve lookups
 * by carrier and mode or by node pair among rows whose DeletedAt is unset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;


public class CarrierCorridorConfiguration : BaseEntityConfiguration<CarrierCorridor>
{
    public override void Configure(EntityTypeBuilder<CarrierCorridor> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierCorridors", "dbo");

        builder.Property(e => e.CarrierId).IsRequired();
        builder.Property(e => e.OriginNodeId).IsRequired();
        builder.Property(e => e.DestinationNodeId).IsRequired();
        builder.Property(e => e.Mode)
               .IsRequired()
               .HasMaxLength(50);
        builder.Property(e => e.DailyCapacity).IsRequired();
        builder.Property(e => e.ValidFromEra)
               .IsRequired()
               .HasMaxLength(50);
        // Only the starting era is required, so a corridor may have no closing era.
        builder.Property(e => e.ValidToEra)
               .HasMaxLength(50);
        builder.Property(e => e.OrganizationId);

        // Restrict makes deleting a carrier fail while corridors still reference it.
        builder.HasOne(e => e.Carrier)
            .WithMany()
            .HasForeignKey(e => e.CarrierId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.CarrierId, e.Mode })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OriginNodeId, e.DestinationNodeId })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
