/*
 * Maps carrier rate cards to dbo.CarrierRateCards, each with a commodity, mode, distance band and
 * era, a span of effective years and four rate columns kept to six decimal places. The link to a
 * carrier is optional. Every index skips rows whose DeletedAt is set, so deleted cards stay out of
 * them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="CarrierRateCard"/> — per-carrier year-bounded rate row.
/// </summary>
public class CarrierRateCardConfiguration : BaseEntityConfiguration<CarrierRateCard>
{
    public override void Configure(EntityTypeBuilder<CarrierRateCard> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarrierRateCards", "dbo");

        builder.Property(e => e.CarrierId);
        builder.Property(e => e.CommodityCode).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Mode).IsRequired().HasMaxLength(50);
        builder.Property(e => e.DistanceBandKm).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Era).IsRequired().HasMaxLength(50);

        // Precision (18, 6) keeps twelve digits before the point and six after it, so a rate such
        // as 0.012345 per ton-km is stored exactly.
        builder.Property(e => e.RatePerTonKm).HasPrecision(18, 6);
        builder.Property(e => e.RatePerTeu).HasPrecision(18, 6);
        builder.Property(e => e.RatePerLoadedCar).HasPrecision(18, 6);
        builder.Property(e => e.RatePerPassengerKm).HasPrecision(18, 6);

        builder.Property(e => e.EffectiveFromYear).IsRequired();
        builder.Property(e => e.EffectiveToYear);

        builder.Property(e => e.OrganizationId);
        builder.Property(e => e.IsSynthesized).IsRequired();
        builder.Property(e => e.ProvenanceSource).HasMaxLength(200);
        builder.Property(e => e.ProvenanceConfidence).HasMaxLength(20);
        builder.Property(e => e.SourceCitationId);

        // Restrict prevents deleting a carrier that still has rate cards, and IsRequired(false)
        // lets a card exist with no carrier at all.
        builder.HasOne(e => e.Carrier)
            .WithMany()
            .HasForeignKey(e => e.CarrierId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.CommodityCode, e.Mode, e.Era, e.DistanceBandKm })
            .HasFilter("[DeletedAt] IS NULL");
        // The filter also drops rows with a null CarrierId, so cards without a carrier stay out of
        // this index.
        builder.HasIndex(e => e.CarrierId).HasFilter("[DeletedAt] IS NULL AND [CarrierId] IS NOT NULL");
    }
}
