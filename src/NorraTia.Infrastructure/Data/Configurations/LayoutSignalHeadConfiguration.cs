/*
 * Maps LayoutSignalHead to the LayoutSignalHeads table. It layers text lengths, database defaults
 * for type and aspects, optional address columns and decimal precision for position and rotation
 * on top of the shared base mapping. It then adds indexes by organization and layout, and foreign
 * keys to Organization and Layout. Heads go away with their layout, but they block deletion of
 * their organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for LayoutSignalHead entity.
/// </summary>
public class LayoutSignalHeadConfiguration : BaseEntityConfiguration<LayoutSignalHead>
{
    public override void Configure(EntityTypeBuilder<LayoutSignalHead> builder)
    {
        // Runs the shared base mapping first, so the property settings below apply after it.
        base.Configure(builder);

        builder.ToTable("LayoutSignalHeads");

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

        // SignalType, CurrentAspect and DefaultAspect fall back to the database defaults Single,
        // Dark and Red when they are null on insert. In that case EF Core leaves those columns out
        // of the INSERT.
        builder.Property(s => s.SignalType)
            .IsRequired()
            .HasMaxLength(100)
            .HasDefaultValue("Single");

        builder.Property(s => s.CurrentAspect)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Dark");

        builder.Property(s => s.DefaultAspect)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Red");

        // Seven optional address columns follow, each nullable and capped at 255 characters.
        builder.Property(s => s.GreenAddress)
            .HasMaxLength(255);

        builder.Property(s => s.YellowAddress)
            .HasMaxLength(255);

        builder.Property(s => s.RedAddress)
            .HasMaxLength(255);

        builder.Property(s => s.FlashYellowAddress)
            .HasMaxLength(255);

        builder.Property(s => s.FlashGreenAddress)
            .HasMaxLength(255);

        builder.Property(s => s.DarkAddress)
            .HasMaxLength(255);

        builder.Property(s => s.LunarAddress)
            .HasMaxLength(255);

        builder.Property(s => s.X)
            .HasPrecision(10, 4);

        builder.Property(s => s.Y)
            .HasPrecision(10, 4);

        // Rotation keeps at most two decimal places, with values up to 99999999.99.
        builder.Property(s => s.Rotation)
            .HasPrecision(10, 2);

        builder.Property(s => s.JmriImportId)
            .HasMaxLength(255);

        builder.Property(s => s.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(s => s.OrganizationId);
        builder.HasIndex(s => s.LayoutId);
        // One index is on LayoutId alone and one on LayoutId with SystemName. They serve listing a
        // layout's heads and finding one by name, and neither is unique.
        builder.HasIndex(s => new { s.LayoutId, s.SystemName });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Cascade means deleting a Layout deletes its heads. The Organization key above is
        // Restrict, so an organization with heads cannot be deleted.
        builder.HasOne(s => s.Layout)
            .WithMany()
            .HasForeignKey(s => s.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
