/*
 * Maps each era's world state to EraWorldStates in the sim schema. JSON text columns are capped
 * and numeric columns have fixed scale.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEraWorldStateConfiguration : IEntityTypeConfiguration<SimEraWorldState>
{
    public void Configure(EntityTypeBuilder<SimEraWorldState> builder)
    {
        builder.ToTable("EraWorldStates", "sim");
        builder.HasKey(e => e.Id);

        // The JSON payloads are stored as plain strings of up to 8000 characters, and the database
        // does not check their structure.
        builder.Property(e => e.CeoDecisionsJson).HasMaxLength(8000);
        builder.Property(e => e.ActiveProjectsJson).HasMaxLength(8000);
        // decimal(4,3) allows one whole digit and three decimals, with a maximum of 9.999, for
        // example 0.875.
        builder.Property(e => e.LaborRelationsIndex).HasColumnType("decimal(4,3)");
        builder.Property(e => e.CustomerSatisfaction).HasColumnType("decimal(4,3)");
        builder.Property(e => e.SafetyRating).HasColumnType("decimal(4,3)");
        builder.Property(e => e.TotalRevenue).HasColumnType("decimal(18,2)");
        // decimal(6,4) allows a maximum of 99.9999, for example 0.8125.
        builder.Property(e => e.OperatingRatio).HasColumnType("decimal(6,4)");

        // The unique EraId index backs the one-to-one link declared in SimEraConfiguration, so
        // each era has at most one world state.
        builder.HasIndex(e => e.EraId).IsUnique();
    }
}
