/*
 * Maps generated documents to the GeneratedDocuments table, capping text column lengths, adding
 * three indexes and hiding soft-deleted rows. Blob location, custom title and filter description
 * are the optional text columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class GeneratedDocumentConfiguration : IEntityTypeConfiguration<GeneratedDocument>
{
    public void Configure(EntityTypeBuilder<GeneratedDocument> builder)
    {
        builder.ToTable("GeneratedDocuments");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.OrganizationId).IsRequired();

        builder.Property(x => x.ReportType)
            .HasMaxLength(50)
            .IsRequired();

        builder.Property(x => x.Format)
            .HasMaxLength(20)
            .IsRequired();

        builder.Property(x => x.FileName)
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(x => x.ContentType)
            .HasMaxLength(100)
            .IsRequired();

        builder.Property(x => x.BlobUrl)
            .HasMaxLength(2000);

        builder.Property(x => x.BlobContainer)
            .HasMaxLength(100);

        builder.Property(x => x.BlobPath)
            .HasMaxLength(500);

        builder.Property(x => x.CustomTitle)
            .HasMaxLength(200);

        builder.Property(x => x.FilterDescription)
            .HasMaxLength(1000);

        // Placing DeletedAt after OrganizationId lets per-organization queries seek on both
        // columns once the soft-delete filter is added.
        builder.HasIndex(x => new { x.OrganizationId, x.DeletedAt })
            .HasDatabaseName("IX_GeneratedDocuments_OrganizationId");

        builder.HasIndex(x => new { x.OrganizationId, x.ReportType, x.DeletedAt })
            .HasDatabaseName("IX_GeneratedDocuments_OrgId_ReportType");

        // Only live rows with an expiry enter this filtered index, keeping it small.
        builder.HasIndex(x => x.ExpiresAt)
            .HasDatabaseName("IX_GeneratedDocuments_ExpiresAt")
            .HasFilter("[DeletedAt] IS NULL AND [ExpiresAt] IS NOT NULL");

        // EF Core appends DeletedAt == null to every query on this entity unless the query calls
        // IgnoreQueryFilters.
        builder.HasQueryFilter(x => x.DeletedAt == null);
    }
}
