/*
 * Maps retrieval records to the RuleSourceRetrievals table; their link to a document is configured
 * from the document side. Indexes skip soft-deleted rows and support listing retrievals by time,
 * either per organization or per document.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RuleSourceRetrievalConfiguration : BaseEntityConfiguration<RuleSourceRetrieval>
{
    public override void Configure(EntityTypeBuilder<RuleSourceRetrieval> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleSourceRetrievals");

        // --- Properties ---

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.SourceUrl).IsRequired().HasMaxLength(2048);
        builder.Property(e => e.ApiEndpoint).IsRequired().HasMaxLength(2048);
        builder.Property(e => e.ContentHash).HasMaxLength(64);

        // --- Indexes ---

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OrganizationId, e.RetrievedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Rows without a document are also excluded, so unlinked retrievals are reached only
        // through the organization index.
        builder.HasIndex(e => new { e.RuleSourceDocumentId, e.RetrievedAt })
            .HasFilter("[DeletedAt] IS NULL AND [RuleSourceDocumentId] IS NOT NULL");
    }
}
