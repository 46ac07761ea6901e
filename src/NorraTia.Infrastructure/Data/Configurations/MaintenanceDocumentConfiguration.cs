using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for the MaintenanceDocument junction entity.
/// </summary>
public class MaintenanceDocumentConfiguration : BaseEntityConfiguration<MaintenanceDocument>
{
    public override void Configure(EntityTypeBuilder<MaintenanceDocument> builder)
    {
        // The base configuration runs first so the shared key, audit and soft-delete columns exist
        // before this table's own mapping.
        base.Configure(builder);

        builder.ToTable("MaintenanceDocuments");

        builder.Property(link => link.OrganizationId)
            .IsRequired();

        builder.Property(link => link.DisplayOrder)
            .HasDefaultValue(0);

        builder.Property(link => link.Caption)
            .HasMaxLength(512);

        // Unique DocumentId per maintenance record — the same document cannot
        // be attached twice to the same record. The index is unfiltered, so it
        // also applies to soft-deleted links.
        builder.HasIndex(link => new { link.MaintenanceRecordId, link.DocumentId })
            .IsUnique();

        // Restrict blocks deleting an organization while links still reference it.
        builder.HasIndex(link => link.OrganizationId);

        builder.HasOne(link => link.Organization)
            .WithMany()
            .HasForeignKey(link => link.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting either the maintenance record or the document removes its links in the
        // database, so no link outlives either side.
        builder.HasOne(link => link.MaintenanceRecord)
            .WithMany()
            .HasForeignKey(link => link.MaintenanceRecordId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(link => link.Document)
            .WithMany()
            .HasForeignKey(link => link.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
