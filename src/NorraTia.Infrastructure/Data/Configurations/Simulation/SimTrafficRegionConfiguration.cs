/*
 * Maps traffic regions to sim.TrafficRegions as a tree: each region points to its parent through
 * ParentRegionId, and the parent lists it in ChildRegions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimTrafficRegionConfiguration : IEntityTypeConfiguration<SimTrafficRegion>
{
    public void Configure(EntityTypeBuilder<SimTrafficRegion> builder)
    {
        builder.ToTable("TrafficRegions", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Code).IsRequired().HasMaxLength(30);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(100);
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.RegionType).IsRequired().HasMaxLength(20);

        // Restrict means a region that still has child regions cannot be deleted until those
        // children are moved or removed.
        builder.HasOne(e => e.ParentRegion)
            .WithMany(r => r.ChildRegions)
            .HasForeignKey(e => e.ParentRegionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Code is unique across every row, since this index has no soft-delete filter.
        builder.HasIndex(e => e.Code).IsUnique();
        builder.HasIndex(e => e.CountryCode);
        builder.HasIndex(e => e.RegionType);
    }
}
