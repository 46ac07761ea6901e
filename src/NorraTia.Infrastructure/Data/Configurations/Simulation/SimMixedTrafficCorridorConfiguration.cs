/*
 * Maps mixed-traffic corridors to MixedTrafficCorridors in the sim schema. They are standalone
 * rows with no foreign keys here, described by country, endpoints, a conflict level and optional
 * dispatch notes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimMixedTrafficCorridorConfiguration : IEntityTypeConfiguration<SimMixedTrafficCorridor>
{
    public void Configure(EntityTypeBuilder<SimMixedTrafficCorridor> builder)
    {
        builder.ToTable("MixedTrafficCorridors", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.CorridorName).IsRequired().HasMaxLength(100);
        // The three-character cap fits short country codes, and longer values are rejected by the
        // column.
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.OriginPoint).IsRequired().HasMaxLength(100);
        builder.Property(e => e.DestinationPoint).IsRequired().HasMaxLength(100);
        // ConflictLevel is free text of up to 20 characters rather than an enum, so filters must
        // match the stored spelling exactly.
        builder.Property(e => e.ConflictLevel).IsRequired().HasMaxLength(20);
        builder.Property(e => e.PriorityRule).HasMaxLength(200);
        builder.Property(e => e.DispatchingChallenge).HasMaxLength(500);

        // These two non-unique indexes support listing corridors by country or by conflict level.
        builder.HasIndex(e => e.CountryCode);
        builder.HasIndex(e => e.ConflictLevel);
    }
}
