/*
 * Maps country profiles to sim.CountryProfiles. It sets length limits on the text columns and two
 * decimal places for electrification and the annual traffic figures. It adds indexes for lookups
 * by country code, region and simulation tier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimCountryProfileConfiguration : IEntityTypeConfiguration<SimCountryProfile>
{
    public void Configure(EntityTypeBuilder<SimCountryProfile> builder)
    {
        builder.ToTable("CountryProfiles", "sim");
        builder.HasKey(e => e.Id);

        // The code is at most three characters, and the unique index below allows one profile per
        // country code.
        builder.Property(e => e.CountryCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.CountryName).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Region).IsRequired().HasMaxLength(50);
        builder.Property(e => e.GaugeNotes).HasMaxLength(100);
        builder.Property(e => e.ElectrificationPct).HasColumnType("decimal(5,2)");
        // decimal(10,2) holds up to 99999999.99 for each annual freight and passenger figure.
        builder.Property(e => e.AnnualFreightMTonnes).HasColumnType("decimal(10,2)");
        builder.Property(e => e.AnnualFreightBTonneKm).HasColumnType("decimal(10,2)");
        builder.Property(e => e.AnnualPassengerBPaxKm).HasColumnType("decimal(10,2)");
        builder.Property(e => e.AnnualPassengerMTrips).HasColumnType("decimal(10,2)");

        builder.HasIndex(e => e.CountryCode).IsUnique();
        builder.HasIndex(e => e.Region);
        builder.HasIndex(e => e.SimulationTier);
    }
}
