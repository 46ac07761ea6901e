/*
 * Maps crew change points to the CrewChangePoints table after the shared base configuration,
 * giving rest minutes and the enabled flag database defaults. Change points are indexed by
 * organization, public id, layout and block, with soft-deleted rows left out of every index except
 * the public id one. Organizations and layouts cannot be deleted while change points reference
 * them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configures persistence for <see cref="CrewChangePoint"/>.
/// </summary>
public class CrewChangePointConfiguration : BaseEntityConfiguration<CrewChangePoint>
{
    public override void Configure(EntityTypeBuilder<CrewChangePoint> builder)
    {
        base.Configure(builder);

        builder.ToTable("CrewChangePoints");

        builder.Property(p => p.OrganizationId).IsRequired();
        builder.Property(p => p.LayoutId).IsRequired();
        builder.Property(p => p.BlockId);

        builder.Property(p => p.Name).IsRequired().HasMaxLength(200);
        builder.Property(p => p.StationName).HasMaxLength(200);

        // The time column type holds a time of day without a date.
        builder.Property(p => p.ScheduledTime).HasColumnType("time");

        // EF leaves out a value equal to the CLR default on insert, so 0 minutes is stored as 480
        // and an IsEnabled of false is stored as true.
        builder.Property(p => p.MinCrewRestMinutes)
            .IsRequired()
            .HasDefaultValue(480);

        builder.Property(p => p.IsEnabled)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(p => p.Notes);

        builder.HasIndex(p => p.OrganizationId)
            .HasDatabaseName("IX_CrewChangePoints_OrganizationId_Active")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(p => p.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_CrewChangePoints_PublicId");

        builder.HasIndex(p => new { p.LayoutId, p.IsEnabled })
            .HasDatabaseName("IX_CrewChangePoints_Layout")
            .HasFilter("[DeletedAt] IS NULL");

        // Rows without a block are left out, which keeps this index to change points tied to a
        // block.
        builder.HasIndex(p => p.BlockId)
            .HasDatabaseName("IX_CrewChangePoints_Block")
            .HasFilter("[BlockId] IS NOT NULL AND [DeletedAt] IS NULL");

        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(p => p.OrganizationId)
            .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

        builder.HasOne<Layout>()
            .WithMany()
            .HasForeignKey(p => p.LayoutId)
            .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
    }
}
