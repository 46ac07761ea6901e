/*
 * Maps the PhysicsProfile entity to dbo.PhysicsProfiles, running the shared base configuration
 * first. Each rolling stock row has at most one live profile, and that profile is removed by
 * cascade when its rolling stock row is deleted. An organization cannot be deleted while profiles
 * still point to it. NeedsRecompute stays in memory only, and a query filter hides soft-deleted
 * profiles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PhysicsProfileConfiguration : BaseEntityConfiguration<PhysicsProfile>
{
    public override void Configure(EntityTypeBuilder<PhysicsProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("PhysicsProfiles", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RollingStockId).IsRequired();

        // Kind and Source are stored as integers, so their enum numbering must stay stable.
        builder.Property(e => e.Kind)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(e => e.Source)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(e => e.Version).IsRequired();

        builder.Property(e => e.DavisA).HasColumnType("decimal(10,5)");
        builder.Property(e => e.DavisB).HasColumnType("decimal(10,5)");
        builder.Property(e => e.DavisC).HasColumnType("decimal(12,8)");

        builder.Property(e => e.CouplerType).HasMaxLength(50);
        builder.Property(e => e.TruckType).HasMaxLength(50);
        builder.Property(e => e.TransitionSpeedMph).HasColumnType("decimal(6,2)");

        // decimal(4,3) allows adhesion values up to 9.999, and decimal(4,2) for FactorOfAdhesion
        // allows up to 99.99. Values with more fractional digits are rounded or truncated by the
        // database.
        builder.Property(e => e.AdhesionCoefficient).HasColumnType("decimal(4,3)");
        builder.Property(e => e.AdhesionCoefficientWet).HasColumnType("decimal(4,3)");

        builder.Property(e => e.DriverDiameterInches).HasColumnType("decimal(6,2)");
        builder.Property(e => e.CylinderBoreInches).HasColumnType("decimal(6,2)");
        builder.Property(e => e.CylinderStrokeInches).HasColumnType("decimal(6,2)");
        builder.Property(e => e.FactorOfAdhesion).HasColumnType("decimal(4,2)");

        builder.Property(e => e.OverriddenFields).HasMaxLength(500);

        // NeedsRecompute has no column, so it is never saved or loaded and holds only what the
        // entity sets in memory.
        builder.Ignore(e => e.NeedsRecompute);

        // The cascade runs on a real row delete. Setting DeletedAt on the rolling stock row does
        // not trigger it.
        builder.HasOne(e => e.RollingStock)
            .WithOne(rs => rs.PhysicsProfile)
            .HasForeignKey<PhysicsProfile>(e => e.RollingStockId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict makes a delete of an organization fail while any profile row still references
        // it.
        builder.HasOne(e => e.Organization)
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The index is unique only among rows where DeletedAt is null, so a soft-deleted profile
        // does not block a new profile for the same rolling stock.
        builder.HasIndex(e => e.RollingStockId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
