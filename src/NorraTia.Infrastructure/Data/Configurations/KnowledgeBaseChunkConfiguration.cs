/*
 * Maps knowledge-base chunks with their own Id key and required content. Unlike the base-derived
 * mappings, it applies no shared base setup, and it indexes DocumentId for loading a document's
 * chunks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class KnowledgeBaseChunkConfiguration : IEntityTypeConfiguration<KnowledgeBaseChunk>
{
    public void Configure(EntityTypeBuilder<KnowledgeBaseChunk> builder)
    {
        builder.ToTable("KnowledgeBaseChunks");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Content).IsRequired();
        builder.HasIndex(x => x.DocumentId);
    }
}
