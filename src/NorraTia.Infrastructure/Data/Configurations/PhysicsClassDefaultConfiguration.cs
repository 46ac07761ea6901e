/*
 * Maps the PhysicsClassDefault entity to dbo.PhysicsClassDefaults with EF Core, running the shared
 * base configuration first. It fixes the storage type and size of each enum, code and coefficient
 * column. Two filtered unique indexes cover the two kinds of default row, and a query filter hides
 * soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PhysicsClassDefaultConfiguration : BaseEntityConfiguration<PhysicsClassDefault>
{
    public override void Configure(EntityTypeBuilder<PhysicsClassDefault> builder)
    {
        base.Configure(builder);

        builder.ToTable("PhysicsClassDefaults", "dbo");

        // Kind is stored as the enum's integer value, so renumbering enum members changes what
        // existing rows mean.
        builder.Property(e => e.Kind)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(e => e.SubTypeCode).HasMaxLength(50);
        builder.Property(e => e.LocomotiveClassCode).HasMaxLength(50);

        // The eras are stored as enum member names of up to 32 characters, so renaming a member
        // stops old rows from mapping, while reordering members does not.
        builder.Property(e => e.EarliestEra).HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.LatestEra).HasConversion<string>().HasMaxLength(32);

        builder.Property(e => e.DavisA).HasColumnType("decimal(10,5)");
        builder.Property(e => e.DavisB).HasColumnType("decimal(10,5)");
        // DavisC keeps 8 fractional digits and 4 integer digits (up to 9999.99999999), while
        // DavisA and DavisB keep 5 of each (up to 99999.99999).
        builder.Property(e => e.DavisC).HasColumnType("decimal(12,8)");
        builder.Property(e => e.TransitionSpeedMph).HasColumnType("decimal(6,2)");
        builder.Property(e => e.AdhesionCoefficient).HasColumnType("decimal(4,3)");

        builder.Property(e => e.SourceReference).HasMaxLength(500);

        // SubType seeds are unique per (Layout, SubTypeCode, IsLoaded). Locomotive seeds
        // are unique per (Layout, LocomotiveClassCode). Soft-delete filter applies.
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.SubTypeCode, e.IsLoaded })
            .IsUnique()
            .HasFilter("[SubTypeCode] IS NOT NULL AND [DeletedAt] IS NULL");

        // IsLoaded is not part of this key, so a live locomotive class code can appear once per
        // organization and layout. Rows with a null code are left out of the index, so subtype
        // rows never collide here.
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.LocomotiveClassCode })
            .IsUnique()
            .HasFilter("[LocomotiveClassCode] IS NOT NULL AND [DeletedAt] IS NULL");

        // The query filter and both index filters test the same DeletedAt column, so a
        // soft-deleted row is hidden from queries and does not block a new row with the same key.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
