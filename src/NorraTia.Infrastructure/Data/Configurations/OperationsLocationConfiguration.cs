/*
 * Maps the OperationsLocation entity onto the OperationsLocations table with Entity Framework
 * Core: column limits, database defaults, indexes and relationships to its layout, subdivision and
 * tracks. The shared base mapping is applied first, so this class only adds location-specific
 * rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class OperationsLocationConfiguration : BaseEntityConfiguration<OperationsLocation>
{
    public override void Configure(EntityTypeBuilder<OperationsLocation> builder)
    {
        base.Configure(builder);
        builder.ToTable("OperationsLocations");
        builder.Property(l => l.OrganizationId).IsRequired();
        builder.Property(l => l.LayoutId).IsRequired();
        builder.Property(l => l.Name).IsRequired().HasMaxLength(255);
        // Converts LocationType to text for storage, so each stored value must fit in 50
        // characters.
        builder.Property(l => l.LocationType).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(l => l.Division).HasMaxLength(100);
        builder.Property(l => l.MilePost).HasPrecision(10, 2);
        builder.Property(l => l.OperatingHours).HasMaxLength(255);
        builder.Property(l => l.TrackCount).IsRequired().HasDefaultValue(0);
        builder.Property(l => l.TotalCarCapacity).IsRequired().HasDefaultValue(0);
        builder.Property(l => l.CurrentCarCount).IsRequired().HasDefaultValue(0);
        builder.Property(l => l.IsInterchange).IsRequired().HasDefaultValue(false);
        builder.Property(l => l.InterchangeRailroad).HasMaxLength(255);
        builder.Property(l => l.HasCarShop).IsRequired().HasDefaultValue(false);
        builder.Property(l => l.HasEngineService).IsRequired().HasDefaultValue(false);
        builder.Property(l => l.HasCrewChange).IsRequired().HasDefaultValue(false);
        builder.Property(l => l.Notes).HasMaxLength(2000);
        builder.Property(l => l.SourceCellId);
        builder.HasIndex(l => l.OrganizationId);
        builder.HasIndex(l => l.LayoutId);
        // Filtered index: only rows whose DeletedAt is null are indexed, so lookups by layout and
        // organization cover just those rows.
        builder.HasIndex(l => new { l.LayoutId, l.OrganizationId }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(l => l.SourceCellId).HasFilter("[SourceCellId] IS NOT NULL");
        // Deleting a layout deletes its locations and, through the Tracks cascade below, their
        // tracks.
        builder.HasOne(l => l.Layout).WithMany().HasForeignKey(l => l.LayoutId).OnDelete(DeleteBehavior.Cascade);
        // Removing a subdivision keeps its locations and sets their SubdivisionId to null.
        builder.HasOne(l => l.SubdivisionEntity).WithMany(s => s.Locations).HasForeignKey(l => l.SubdivisionId).OnDelete(DeleteBehavior.SetNull);
        builder.HasMany(l => l.Tracks).WithOne(t => t.Location).HasForeignKey(t => t.LocationId).OnDelete(DeleteBehavior.Cascade);
        // Industries is left out of the mapping and is not stored.
        builder.Ignore(l => l.Industries);
    }
}
