/*
 * Maps LayoutStationAnchor to the dbo.LayoutStationAnchors table. It fixes decimal precision and
 * era lengths and keeps one live anchor per connection and population center through filtered
 * indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core Fluent API configuration for LayoutStationAnchor.
/// Explicit decimal precision on RidershipShare.
/// </summary>
public class LayoutStationAnchorConfiguration : BaseEntityConfiguration<LayoutStationAnchor>
{
    public override void Configure(EntityTypeBuilder<LayoutStationAnchor> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutStationAnchors", "dbo");

        // Precision 5, scale 4 gives one integer digit and four decimals, for example 0.2500, with
        // 9.9999 as the largest value.
        builder.Property(e => e.RidershipShare)
               .HasPrecision(5, 4);

        builder.Property(e => e.EffectiveFromEra)
               .HasMaxLength(50);

        builder.Property(e => e.EffectiveToEra)
               .HasMaxLength(50);

        builder.Property(e => e.OrganizationId)
               .IsRequired();

        // Unique index: one anchor per (network connection, station) pair
        builder.HasIndex(e => new { e.LayoutNetworkConnectionId, e.AnchoredPopulationCenterId })
               .HasFilter("[DeletedAt] IS NULL")
               .IsUnique();

        // This index uses the same DeletedAt IS NULL filter as the unique index above. Rows with a
        // DeletedAt value are therefore left out of both, so a pair whose earlier anchor has a
        // DeletedAt can be anchored again.
        builder.HasIndex(e => e.AnchoredPopulationCenterId)
               .HasFilter("[DeletedAt] IS NULL");
    }
}
