using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Population centres shared by all organizations or owned by one; population per era is kept as
/// JSON text.
/// </summary>
public class PopulationCenterConfiguration : BaseEntityConfiguration<PopulationCenter>
{
    public override void Configure(EntityTypeBuilder<PopulationCenter> builder)
    {
        base.Configure(builder);

        builder.ToTable("PopulationCenters", "dbo");

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        // Max 3 characters, fitting 2- or 3-letter country codes.
        builder.Property(e => e.CountryCode)
            .IsRequired()
            .HasMaxLength(3);

        builder.Property(e => e.RegionCode)
            .HasMaxLength(20);

        // Precision (9,6) keeps three integer digits, enough for ±180 longitude, with six places,
        // e.g. -97.123456.
        builder.Property(e => e.Latitude)
            .HasPrecision(9, 6);

        builder.Property(e => e.Longitude)
            .HasPrecision(9, 6);

        // Required, so an empty era set must still be written as JSON text rather than null.
        builder.Property(e => e.PopulationByEraJson)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        // Optional owning organization; rows without one are shared globally.
        builder.HasOne<Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // PublicId is globally unique across live rows.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Natural key: one row per (Name + coordinates + OrganizationId). OrganizationId
        // is part of the key so an org-owned synthetic calibration city ("Bonilla, TX")
        // can coexist with the shared global city of the same name and coordinates.
        builder.HasIndex(e => new { e.Name, e.Latitude, e.Longitude, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Lookup by country and region.
        builder.HasIndex(e => new { e.CountryCode, e.RegionCode })
            .HasFilter("[DeletedAt] IS NULL");

        // Nearest-POI cross-refs stay live for target/nearby queries.
        builder.HasIndex(e => e.NearestStationNodeId)
            .HasFilter("[DeletedAt] IS NULL");

        // Same filtered shape as the station index, for nearby-airport lookups.
        builder.HasIndex(e => e.NearestAirportNodeId)
            .HasFilter("[DeletedAt] IS NULL");

        // Tenant filter.
        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
