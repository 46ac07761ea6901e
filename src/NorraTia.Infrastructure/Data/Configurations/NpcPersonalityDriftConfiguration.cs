/*
 * Maps personality drift records to dbo.NpcPersonalityDrift after the shared base mapping. Each
 * record stores a delta with its before and after values, while the drifted dimension and the
 * reason are stored as enum names. Soft-deleted rows are hidden.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for NpcPersonalityDrift.
/// </summary>
public class NpcPersonalityDriftConfiguration : BaseEntityConfiguration<NpcPersonalityDrift>
{
    public override void Configure(EntityTypeBuilder<NpcPersonalityDrift> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcPersonalityDrift", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.NpcPersonaId).IsRequired();
        builder.Property(e => e.DriftedAt).IsRequired();

        builder.Property(e => e.Dimension)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(30);

        builder.Property(e => e.DeltaPoints).IsRequired();
        builder.Property(e => e.ValueBefore).IsRequired();
        builder.Property(e => e.ValueAfter).IsRequired();

        builder.Property(e => e.DriftReason)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(40);

        // With no length cap, DriftContextJson takes the provider's default unbounded string
        // column and may be null.
        builder.Property(e => e.DriftContextJson);

        // Every index here filters on DeletedAt IS NULL, so PublicId has to be unique only among
        // rows that are not deleted.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.NpcPersonaId, e.DriftedAt }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.DriftedAt }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.NpcPersonaId, e.Dimension, e.DriftedAt }).HasFilter("[DeletedAt] IS NULL");

        // This global filter hides soft-deleted rows from every query on this set unless
        // IgnoreQueryFilters is used.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
