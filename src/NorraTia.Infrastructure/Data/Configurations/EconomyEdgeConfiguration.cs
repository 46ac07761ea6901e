/*
 * Adds mappings for EconomyEdge on top of the shared base configuration. An edge links two nodes
 * through FromNodeId and ToNodeId and can belong to an organization. Its indexes support walking
 * edges out of or into a node by mode. Every index skips rows whose DeletedAt is set, so a deleted
 * edge neither appears in these lookups nor blocks a new edge with the same values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

public class EconomyEdgeConfiguration : BaseEntityConfiguration<EconomyEdge>
{
    public override void Configure(EntityTypeBuilder<EconomyEdge> builder)
    {
        base.Configure(builder);

        builder.ToTable("EconomyEdges", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired(false);
        builder.Property(e => e.Mode).IsRequired().HasMaxLength(50);
        // Precision 10 with scale 3 allows distances up to 9,999,999.999 km.
        builder.Property(e => e.DistanceKm).HasPrecision(10, 3);
        builder.Property(e => e.TypicalTransitHours).HasPrecision(8, 2);
        builder.Property(e => e.ValidFromEra).IsRequired().HasMaxLength(50);
        builder.Property(e => e.ValidToEra).HasMaxLength(50);
        builder.Property(e => e.ProvenanceSource).HasMaxLength(200);
        builder.Property(e => e.ProvenanceConfidence).HasMaxLength(20);
        builder.Property(e => e.SourceCitationId);

        // Relationships
        builder.HasOne(x => x.FromNode)
            .WithMany()
            .HasForeignKey(x => x.FromNodeId)
            .OnDelete(DeleteBehavior.Restrict);

        // As with FromNode, Restrict makes deleting a node that an edge still references fail
        // instead of removing the edges.
        builder.HasOne(x => x.ToNode)
            .WithMany()
            .HasForeignKey(x => x.ToNodeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Tenant org
        builder.HasOne<Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes for filtered queries and edge traversal
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.FromNodeId, e.Mode })
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.ToNodeId, e.Mode })
            .HasFilter("[DeletedAt] IS NULL");
        // SQL Server treats NULLs as equal in a unique index, so two live edges with the same
        // endpoints and mode and no organization conflict. The same edge under two different
        // organizations may coexist.
        builder.HasIndex(e => new { e.FromNodeId, e.ToNodeId, e.Mode, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}
