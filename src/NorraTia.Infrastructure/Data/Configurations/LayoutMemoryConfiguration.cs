/*
 * Maps named memory values kept per layout, storing current and default values as unbounded text
 * next to a ValueType label, with lookup indexes and foreign keys to organization and layout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configures LayoutMemory entity for Entity Framework Core.
/// Defines table name, property constraints, and indexes for the LayoutMemories table.
/// </summary>
public class LayoutMemoryConfiguration : BaseEntityConfiguration<LayoutMemory>
{
    public override void Configure(EntityTypeBuilder<LayoutMemory> builder)
    {
        base.Configure(builder);

        // Table name
        builder.ToTable("LayoutMemories");

        // Properties
        builder.Property(m => m.OrganizationId)
            .IsRequired();

        builder.Property(m => m.LayoutId)
            .IsRequired();

        builder.Property(m => m.SystemName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(m => m.UserName)
            .HasMaxLength(255);

        builder.Property(m => m.Comment)
            .HasMaxLength(1000);

        // CurrentValue and DefaultValue are both free text, and ValueType below is only a label of
        // up to 50 characters, so nothing here checks that a value matches its type.
        builder.Property(m => m.CurrentValue)
            .HasColumnType("nvarchar(max)");

        // A null ValueType at insert is left out by EF Core and stored as the database default
        // "String".
        builder.Property(m => m.ValueType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("String");

        builder.Property(m => m.DefaultValue)
            .HasColumnType("nvarchar(max)");

        builder.Property(m => m.JmriImportId)
            .HasMaxLength(255);

        builder.Property(m => m.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(m => m.OrganizationId);
        builder.HasIndex(m => m.LayoutId);
        // This index is not unique, so the database does not block duplicate SystemName values
        // within a layout.
        builder.HasIndex(m => new { m.LayoutId, m.SystemName });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(m => m.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a layout cascades to its memories. The organization key above uses Restrict, so
        // an organization that still has memories cannot be deleted.
        builder.HasOne(m => m.Layout)
            .WithMany()
            .HasForeignKey(m => m.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
