/*
 * Adds mappings for EconomyIndustry on top of the shared base configuration. An industry is a
 * named, located site that can be tied to an owning corporation and to an organization, and both
 * links block deletion of the parent. The indexes only cover rows whose DeletedAt is null. They
 * let lookups by type, nearest node, country and region, owner or organization avoid scanning
 * deleted rows. They also stop two live industries from sharing a name and position.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

public class EconomyIndustryConfiguration : BaseEntityConfiguration<EconomyIndustry>
{
    public override void Configure(EntityTypeBuilder<EconomyIndustry> builder)
    {
        base.Configure(builder);

        builder.ToTable("EconomyIndustries", "dbo");

        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.IndustryType).IsRequired().HasMaxLength(50);
        // Scale 6 within precision 9 leaves three integer digits, enough for any longitude such as
        // -179.123456.
        builder.Property(e => e.Latitude).HasPrecision(9, 6);
        builder.Property(e => e.Longitude).HasPrecision(9, 6);
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.RegionCode).HasMaxLength(20);
        builder.Property(e => e.ValidFromEra).IsRequired().HasMaxLength(50);
        builder.Property(e => e.ValidToEra).HasMaxLength(50);
        builder.Property(e => e.ProvenanceSource).HasMaxLength(200);
        builder.Property(e => e.ProvenanceConfidence).HasMaxLength(20);
        builder.Property(e => e.SourceCitationId);

        // The owner is optional; deleting a corporation that still owns an industry is refused
        // rather than cascaded.
        builder.HasOne(e => e.OwnerCorporation)
            .WithMany()
            .HasForeignKey(e => e.OwnerCorporationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // Rows with the same name, coordinates and organization cannot both be live. Because SQL
        // Server treats NULLs as equal here, two rows without an organization also collide.
        builder.HasIndex(e => new { e.Name, e.Latitude, e.Longitude, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.IndustryType).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.NearestNodeId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.CountryCode, e.RegionCode }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OwnerCorporationId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
    }
}
