/*
 * Adds mappings for EconomyNode on top of the shared base configuration. A node is a named point
 * with mode, type, coordinates and country, optionally owned by an organization whose deletion is
 * blocked while nodes reference it. Indexes over live rows, those with a null DeletedAt, support
 * filtering by mode and type, country and position. A unique filtered index keeps an imported
 * external reference from appearing twice within one organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

public class EconomyNodeConfiguration : BaseEntityConfiguration<EconomyNode>
{
    public override void Configure(EntityTypeBuilder<EconomyNode> builder)
    {
        base.Configure(builder);

        builder.ToTable("EconomyNodes", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired(false);
        builder.Property(e => e.Mode).IsRequired().HasMaxLength(50);
        builder.Property(e => e.NodeType).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Latitude).HasPrecision(9, 6);
        builder.Property(e => e.Longitude).HasPrecision(9, 6);
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.RegionCode).HasMaxLength(20);
        builder.Property(e => e.ValidFromEra).IsRequired().HasMaxLength(50);
        builder.Property(e => e.ValidToEra).HasMaxLength(50);
        builder.Property(e => e.ExternalSourceCode).HasMaxLength(50);
        builder.Property(e => e.ExternalSourceId).HasMaxLength(100);
        builder.Property(e => e.ProvenanceSource).HasMaxLength(200);
        builder.Property(e => e.ProvenanceConfidence).HasMaxLength(20);
        builder.Property(e => e.SourceCitationId);

        // The organization link has no navigation property on either side; only the foreign key
        // and its Restrict rule are mapped.
        builder.HasOne<Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.Mode, e.NodeType }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.CountryCode).HasFilter("[DeletedAt] IS NULL");
        // Latitude comes first, so this index helps queries that bound latitude; a longitude-only
        // filter cannot seek on it.
        builder.HasIndex(e => new { e.Latitude, e.Longitude }).HasFilter("[DeletedAt] IS NULL");
        // The filter exempts nodes missing either external field, so any number of nodes without
        // an import reference can exist. Each pair of source code and id stays unique per
        // organization among live rows.
        builder.HasIndex(e => new { e.ExternalSourceCode, e.ExternalSourceId, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [ExternalSourceCode] IS NOT NULL AND [ExternalSourceId] IS NOT NULL");
    }
}
