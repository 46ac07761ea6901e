/*
 * Maps carrier service quality rows to dbo.CarrierServiceQuality, and ties each row to a required
 * carrier and corridor plus the sim date that closes its window. A filtered unique index allows
 * only one live row for each carrier, corridor and window end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="CarrierServiceQuality"/>.
/// </summary>
public class CarrierServiceQualityConfiguration : BaseEntityConfiguration<CarrierServiceQuality>
{
    public override void Configure(EntityTypeBuilder<CarrierServiceQuality> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierServiceQuality", "dbo");

        builder.Property(e => e.CarrierId).IsRequired();
        builder.Property(e => e.CorridorId).IsRequired();
        // Precision (5, 2) holds values up to 999.99, which is enough for a percentage such as
        // 97.50.
        builder.Property(e => e.OnTimePercent).HasPrecision(5, 2);
        // Precision (5, 4) leaves only one digit before the point, so a rate such as 0.0125 fits
        // but a value of 10 or more does not.
        builder.Property(e => e.DamageRate).HasPrecision(5, 4);
        builder.Property(e => e.CapacityUtilization).HasPrecision(5, 2);
        builder.Property(e => e.CustomerSatisfactionScore).HasPrecision(5, 2);
        builder.Property(e => e.WindowEndSimDate).IsRequired();
        builder.Property(e => e.OrganizationId);

        // Restrict blocks deleting a carrier or a corridor while quality rows still refer to it.
        builder.HasOne(e => e.Carrier)
            .WithMany()
            .HasForeignKey(e => e.CarrierId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.Corridor)
            .WithMany()
            .HasForeignKey(e => e.CorridorId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.CarrierId, e.CorridorId, e.WindowEndSimDate })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}
