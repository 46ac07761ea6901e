/*
 * Maps layout reporter rows, which hold current and last report strings with a report time, an
 * associated block id, position and import data, plus lookup indexes and foreign keys to
 * organization and layout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
namespace NorraTia.Infrastructure.Data.Configurations;
/// <summary>
/// Configures LayoutReporter entity for Entity Framework Core.
/// Defines table name, property constraints, and indexes for the LayoutReporters table.
/// </summary>
public class LayoutReporterConfiguration : BaseEntityConfiguration<LayoutReporter>
{
    public override void Configure(EntityTypeBuilder<LayoutReporter> builder)
    {
        base.Configure(builder);
        // Table name
        builder.ToTable("LayoutReporters");
        // Properties
        builder.Property(r => r.OrganizationId)
            .IsRequired();
        builder.Property(r => r.LayoutId)
            .IsRequired();
        builder.Property(r => r.SystemName)
            .IsRequired()
            .HasMaxLength(100);
        builder.Property(r => r.UserName)
            .HasMaxLength(255);
        builder.Property(r => r.Comment)
            .HasMaxLength(1000);
        // A null ReporterType at insert is left out by EF Core and stored as the column default
        // "RFID".
        builder.Property(r => r.ReporterType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("RFID");
        builder.Property(r => r.ReporterAddress)
            .HasMaxLength(255);
        // Both report strings are capped at 500 characters, and longer text fails at the database
        // rather than in the model.
        builder.Property(r => r.CurrentReport)
            .HasMaxLength(500);
        builder.Property(r => r.LastReport)
            .HasMaxLength(500);
        builder.Property(r => r.LastReportTime);
        builder.Property(r => r.AssociatedBlockId);
        // X and Y each allow ten digits with four decimals, for example 123456.7890.
        builder.Property(r => r.X)
            .HasPrecision(10, 4);
        builder.Property(r => r.Y)
            .HasPrecision(10, 4);
        builder.Property(r => r.JmriImportId)
            .HasMaxLength(255);
        builder.Property(r => r.Metadata)
            .HasColumnType("nvarchar(max)");
        // Indexes
        builder.HasIndex(r => r.OrganizationId);
        builder.HasIndex(r => r.LayoutId);
        // This index is not unique, so a layout may hold two reporters with the same SystemName.
        builder.HasIndex(r => new { r.LayoutId, r.SystemName });
        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(r => r.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
        // Deleting a layout cascades to its reporters, while the Restrict rule above blocks
        // deleting an organization that still has reporters.
        builder.HasOne(r => r.Layout)
            .WithMany()
            .HasForeignKey(r => r.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
