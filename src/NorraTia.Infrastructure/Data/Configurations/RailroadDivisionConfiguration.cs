using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for the RailroadDivision entity.
/// Defines table structure, column constraints, and indexes.
/// </summary>
public class RailroadDivisionConfiguration : BaseEntityConfiguration<RailroadDivision>
{
    /// <summary>
    /// Configures the RailroadDivision entity type.
    /// </summary>
    /// <param name="builder">The entity type builder.</param>
    public override void Configure(EntityTypeBuilder<RailroadDivision> builder)
    {
        // The shared base configuration runs first, and the settings below build on it.
        base.Configure(builder);

        builder.ToTable("RailroadDivisions");

        // Property Configuration

        builder.Property(d => d.OrganizationId)
            .IsRequired();

        builder.Property(d => d.LayoutId)
            .IsRequired();

        builder.Property(d => d.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(d => d.Abbreviation)
            .HasMaxLength(10);

        builder.Property(d => d.Superintendent)
            .HasMaxLength(100);

        builder.Property(d => d.HeadquartersCity)
            .HasMaxLength(100);

        builder.Property(d => d.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes - Filtered to exclude soft-deleted records

        // Index for Organization lookup (common filter condition)
        builder.HasIndex(d => d.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        // Index for Layout lookup
        builder.HasIndex(d => d.LayoutId)
            .HasFilter("[DeletedAt] IS NULL");

        // Unique constraint: Division name unique within Layout
        builder.HasIndex(d => new { d.OrganizationId, d.LayoutId, d.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Relationship Configuration

        // One-to-Many: Layout → RailroadDivision (CASCADE delete)
        builder.HasOne(d => d.Layout)
            .WithMany()
            .HasForeignKey(d => d.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);

        // One-to-Many: RailroadDivision → RailroadSubdivision (CASCADE delete)
        builder.HasMany(d => d.Subdivisions)
            .WithOne(s => s.Division)
            .HasForeignKey(s => s.DivisionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
