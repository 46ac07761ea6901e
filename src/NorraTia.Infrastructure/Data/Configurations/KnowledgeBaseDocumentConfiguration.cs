/*
 * Maps knowledge-base documents with required path, title and content hash. A document owns its
 * chunks, so removing it removes them too.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class KnowledgeBaseDocumentConfiguration : IEntityTypeConfiguration<KnowledgeBaseDocument>
{
    public void Configure(EntityTypeBuilder<KnowledgeBaseDocument> builder)
    {
        builder.ToTable("KnowledgeBaseDocuments");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.SourcePath).IsRequired().HasMaxLength(500);
        builder.Property(x => x.Title).IsRequired().HasMaxLength(200);
        builder.Property(x => x.Category).HasMaxLength(100);
        builder.Property(x => x.ContentHash).IsRequired().HasMaxLength(64);
        // Two documents with the same content hash cannot both be stored.
        builder.HasIndex(x => x.ContentHash).IsUnique();
        // The filtered index holds only active documents, which keeps it small when many documents
        // are inactive.
        builder.HasIndex(x => x.IsActive).HasFilter("[IsActive] = 1");

        // Deleting a document deletes every chunk whose DocumentId points at it.
        builder.HasMany(x => x.Chunks)
               .WithOne(x => x.Document)
               .HasForeignKey(x => x.DocumentId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
