/*
 * Maps simulated passenger services to the PassengerServices table in the sim schema. It declares
 * its own key because it implements IEntityTypeConfiguration directly instead of using the base
 * configuration, and it indexes the columns that services are filtered by.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimPassengerServiceConfiguration : IEntityTypeConfiguration<SimPassengerService>
{
    public void Configure(EntityTypeBuilder<SimPassengerService> builder)
    {
        builder.ToTable("PassengerServices", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.ServiceName).IsRequired().HasMaxLength(100);
        builder.Property(e => e.ServiceType).IsRequired().HasMaxLength(20);
        builder.Property(e => e.RailroadCode).HasMaxLength(20);
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.RouteOrigin).IsRequired().HasMaxLength(100);
        builder.Property(e => e.RouteDestination).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Frequency).IsRequired().HasMaxLength(50);

        // None of these indexes is unique, so many services can share a country, type or tier, and
        // none of them has a soft-delete filter.
        builder.HasIndex(e => e.CountryCode);
        builder.HasIndex(e => e.ServiceType);
        builder.HasIndex(e => e.SimulationTier);
    }
}
