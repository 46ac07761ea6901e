/*
 * Maps the history events of a load to LoadEvents in the sim schema. The LoadId link and its
 * cascade delete are declared from the load side in SimLoadConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimLoadEventConfiguration : IEntityTypeConfiguration<SimLoadEvent>
{
    public void Configure(EntityTypeBuilder<SimLoadEvent> builder)
    {
        builder.ToTable("LoadEvents", "sim");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.LocationName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Region).HasMaxLength(100);
        builder.Property(e => e.PositionMiles).HasPrecision(10, 2);
        builder.Property(e => e.Description).IsRequired().HasMaxLength(500);
        builder.Property(e => e.PerformedBy).IsRequired().HasMaxLength(100);

        // EventType is stored as an integer, so the numeric values of the enum members must stay
        // stable for existing rows.
        builder.Property(e => e.EventType).HasConversion<int>();

        builder.HasIndex(e => e.LoadId);
        // The index on LoadId then CreatedAt lets one load's events be read in time order without
        // a separate sort.
        builder.HasIndex(e => new { e.LoadId, e.CreatedAt });
    }
}
