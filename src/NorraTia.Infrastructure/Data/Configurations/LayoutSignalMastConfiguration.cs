/*
 * Maps LayoutSignalMast to the LayoutSignalMasts table. It sets text lengths, a Stop default
 * aspect, unbounded text columns and decimal precision for position and rotation after the shared
 * base mapping. It also adds three foreign keys. Deleting a layout removes its masts, while an
 * Organization or MastType that masts still reference cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for LayoutSignalMast entity.
/// </summary>
public class LayoutSignalMastConfiguration : BaseEntityConfiguration<LayoutSignalMast>
{
    public override void Configure(EntityTypeBuilder<LayoutSignalMast> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutSignalMasts");

        builder.Property(s => s.OrganizationId)
            .IsRequired();

        builder.Property(s => s.LayoutId)
            .IsRequired();

        builder.Property(s => s.SystemName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.UserName)
            .HasMaxLength(255);

        builder.Property(s => s.Comment)
            .HasMaxLength(1000);

        // MastType is kept here as required text, separate from the MastTypeId key to the MastType
        // entity configured below.
        builder.Property(s => s.MastType)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.SignalSystem)
            .HasMaxLength(100);

        // A null CurrentAspect on insert is left out of the INSERT, so the database stores Stop.
        builder.Property(s => s.CurrentAspect)
            .IsRequired()
            .HasMaxLength(100)
            .HasDefaultValue("Stop");

        // AllowedAspects and AssociatedSignalHeadIds are unbounded nvarchar(max) text, so the
        // schema applies no length limit to them.
        builder.Property(s => s.AllowedAspects)
            .HasColumnType("nvarchar(max)");

        builder.Property(s => s.AssociatedSignalHeadIds)
            .HasColumnType("nvarchar(max)");

        builder.Property(s => s.X)
            .HasPrecision(10, 4);

        builder.Property(s => s.Y)
            .HasPrecision(10, 4);

        builder.Property(s => s.Rotation)
            .HasPrecision(10, 2);

        builder.Property(s => s.JmriImportId)
            .HasMaxLength(255);

        builder.Property(s => s.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(s => s.OrganizationId);
        builder.HasIndex(s => s.LayoutId);
        builder.HasIndex(s => new { s.LayoutId, s.SystemName });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(s => s.Layout)
            .WithMany()
            .HasForeignKey(s => s.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);

        // The mast has no navigation to MastType, only the MastTypeId key. Restrict blocks
        // deleting a MastType that any mast still uses.
        builder.HasOne<MastType>()
            .WithMany()
            .HasForeignKey(s => s.MastTypeId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
