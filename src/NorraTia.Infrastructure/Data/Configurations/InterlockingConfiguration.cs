/*
 * Sets column limits and defaults for Interlocking rows and ties each one to a Layout. Deletes
 * cascade from a layout to its interlockings and on to their routes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity framework configuration for Interlocking entities.
/// Configures tables, indexes, and relationships for electronic interlocking management.
/// </summary>
public class InterlockingConfiguration : BaseEntityConfiguration<Interlocking>
{
    public override void Configure(EntityTypeBuilder<Interlocking> builder)
    {
        base.Configure(builder);

        // Interlocking table
        builder.ToTable("Interlockings");

        // Properties
        builder.Property(i => i.OrganizationId).IsRequired();
        builder.Property(i => i.LayoutId).IsRequired();
        builder.Property(i => i.Name).IsRequired().HasMaxLength(200);
        builder.Property(i => i.Milepost).HasMaxLength(50);
        // These defaults are set on the database columns, so they apply to any insert that leaves
        // the column out, including rows written outside EF.
        builder.Property(i => i.InterlockingType).IsRequired().HasMaxLength(50).HasDefaultValue("Electronic");
        builder.Property(i => i.UseApproachLocking).IsRequired().HasDefaultValue(true);
        builder.Property(i => i.UseTimeLocking).IsRequired().HasDefaultValue(false);
        builder.Property(i => i.TimeLockSeconds).IsRequired().HasDefaultValue(120);

        // Indexes
        builder.HasIndex(i => i.LayoutId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(i => i.OrganizationId).HasFilter("[DeletedAt] IS NULL");

        // Relationships
        builder.HasOne<Layout>(i => i.Layout)
            .WithMany()
            .HasForeignKey(i => i.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);

        // Routes cascade as well, so removing an interlocking also deletes its InterlockingRoutes
        // rows through InterlockingId.
        builder.HasMany(i => i.Routes)
            .WithOne(r => r.Interlocking)
            .HasForeignKey(r => r.InterlockingId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
