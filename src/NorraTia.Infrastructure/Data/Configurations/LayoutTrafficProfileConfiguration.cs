/*
 * Maps the traffic profile entity to the LayoutTrafficProfiles table with the EF Core fluent API.
 * After the base setup it marks the counts, flags, capacities and session settings as required
 * with database defaults, and sets decimal precision on the two rating columns. A unique LayoutId
 * index together with a one-to-one Layout link gives each layout at most one profile.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for LayoutTrafficProfile entity.
/// One-to-one with Layout - each layout has one traffic profile.
/// </summary>
public class LayoutTrafficProfileConfiguration : BaseEntityConfiguration<LayoutTrafficProfile>
{
    public override void Configure(EntityTypeBuilder<LayoutTrafficProfile> builder)
    {
        // Runs the base setup first, so any later call below for the same property overrides what
        // the base set.
        base.Configure(builder);

        builder.ToTable("LayoutTrafficProfiles");

        // Relationship properties
        builder.Property(p => p.OrganizationId)
            .IsRequired();

        builder.Property(p => p.LayoutId)
            .IsRequired();

        // Default traffic settings
        builder.Property(p => p.TypicalTrainCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(p => p.FreightTrainCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(p => p.PassengerTrainCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(p => p.SwitcherCount)
            .IsRequired()
            .HasDefaultValue(0);

        // ValueGeneratedNever makes EF always send the entity's value, so the default of 20 only
        // fills rows inserted outside EF; without it EF would treat a 0 in code as unset and store
        // 20 instead.
        builder.Property(p => p.TypicalTrainLengthCars)
            .IsRequired()
            .HasDefaultValue(20)
            .ValueGeneratedNever();

        builder.Property(p => p.MaxTrainLengthCars)
            .IsRequired()
            .HasDefaultValue(25)
            .ValueGeneratedNever();

        builder.Property(p => p.MinMainlineRadiusInches)
            .IsRequired()
            .HasDefaultValue(22)
            .ValueGeneratedNever();

        // Industry handling
        builder.Property(p => p.HandlesIntermodal)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(p => p.HandlesManifest)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(p => p.HandlesBulkUnit)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(p => p.HandlesAutorack)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(p => p.HandlesTank)
            .IsRequired()
            .HasDefaultValue(true);

        // With passenger and commuter defaulting to false, a row inserted without these columns
        // has every handling flag on except those two.
        builder.Property(p => p.HandlesPassenger)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(p => p.HandlesCommuter)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(p => p.HandlesLocal)
            .IsRequired()
            .HasDefaultValue(true);

        // Capacity settings
        builder.Property(p => p.DailyCarCapacity)
            .IsRequired()
            .HasDefaultValue(100)
            .ValueGeneratedNever();

        builder.Property(p => p.DailyTrainCapacity)
            .IsRequired()
            .HasDefaultValue(10)
            .ValueGeneratedNever();

        builder.Property(p => p.YardCapacityCars)
            .IsRequired()
            .HasDefaultValue(50)
            .ValueGeneratedNever();

        builder.Property(p => p.IndustrySpotCount)
            .IsRequired()
            .HasDefaultValue(10)
            .ValueGeneratedNever();

        // Session preferences
        builder.Property(p => p.TypicalSessionMinutes)
            .IsRequired()
            .HasDefaultValue(180)
            .ValueGeneratedNever();

        builder.Property(p => p.TrainsPerSession)
            .IsRequired()
            .HasDefaultValue(10)
            .ValueGeneratedNever();

        builder.Property(p => p.SessionsPerMonth)
            .IsRequired()
            .HasDefaultValue(1)
            .ValueGeneratedNever();

        // Car type preferences
        builder.Property(p => p.PrimaryEra)
            .IsRequired()
            .HasDefaultValue("Modern")
            .HasMaxLength(50);

        // These five have no explicit rules, so nullability and column types follow their CLR
        // types by convention.
        builder.Property(p => p.EraStartYear);
        builder.Property(p => p.EraEndYear);
        builder.Property(p => p.ExcludedCarTypes);
        builder.Property(p => p.RequiredCarTypes);
        builder.Property(p => p.MaxCarLengthFeet);

        // Shared railroad network participation
        builder.Property(p => p.IsConnectedToSharedNetwork)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(p => p.SharedNetworkEra);

        builder.Property(p => p.LastOnlineAt);
        builder.Property(p => p.LastSessionCompletedAt);

        // Performance metrics
        builder.Property(p => p.OnTimePerformance)
            .IsRequired()
            .HasDefaultValue(1.0m)
            .HasPrecision(5, 4)
            .ValueGeneratedNever();

        // As with OnTimePerformance, precision 5 and scale 4 leave one digit before the point and
        // four after, so 0.95 is kept as 0.9500 and 9.9999 is the largest value that fits.
        builder.Property(p => p.CustomerSatisfaction)
            .IsRequired()
            .HasDefaultValue(1.0m)
            .HasPrecision(5, 4)
            .ValueGeneratedNever();

        builder.Property(p => p.TotalCarsHandledAllTime)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(p => p.CarsHandledThisMonth)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes
        builder.HasIndex(p => p.OrganizationId);
        // Unique, so the database rejects a second profile for the same layout; this backs the
        // one-to-one link below.
        builder.HasIndex(p => p.LayoutId).IsUnique();
        builder.HasIndex(p => p.IsConnectedToSharedNetwork);
        builder.HasIndex(p => p.SharedNetworkEra);

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(p => p.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a layout deletes its profile, while the Restrict link above blocks deleting an
        // organization that still has profiles.
        builder.HasOne(p => p.Layout)
            .WithOne(l => l.TrafficProfile)
            .HasForeignKey<LayoutTrafficProfile>(p => p.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
