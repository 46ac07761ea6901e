/*
 * Maps rule source documents to the RuleSourceDocuments table on top of the shared base entity
 * configuration, limits text column lengths and stores three enum properties as strings. Its
 * indexes cover only rows whose DeletedAt is null, so soft-deleted documents neither hold unique
 * keys nor appear in those indexes. Sections and retrievals link to a document through
 * RuleSourceDocumentId with restricted deletes, so a document that still has children cannot be
 * removed at the database level.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RuleSourceDocumentConfiguration : BaseEntityConfiguration<RuleSourceDocument>
{
    public override void Configure(EntityTypeBuilder<RuleSourceDocument> builder)
    {
        // Runs the shared base mapping first so the settings below are layered over it.
        base.Configure(builder);

        builder.ToTable("RuleSourceDocuments");

        // --- Properties ---

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.DocumentKey).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Title).IsRequired().HasMaxLength(500);
        // SourceType, RightsStatus and Status are stored by enum member name, so renaming a member
        // leaves existing rows holding text that no longer converts.
        builder.Property(e => e.SourceType).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(e => e.RightsStatus).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(e => e.Jurisdiction).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Publisher).HasMaxLength(255);
        builder.Property(e => e.TitleName).HasMaxLength(255);
        builder.Property(e => e.PartNumber).HasMaxLength(50);
        builder.Property(e => e.PartName).HasMaxLength(500);
        builder.Property(e => e.SourceUrl).IsRequired().HasMaxLength(2048);
        builder.Property(e => e.ApiEndpoint).HasMaxLength(2048);
        builder.Property(e => e.Status).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(e => e.ContentHash).HasMaxLength(64);

        // --- Indexes ---

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // Allows one live document per organization, key and effective date; the same key may
        // recur with another date, and soft-deleting a row frees its combination.
        builder.HasIndex(e => new { e.OrganizationId, e.DocumentKey, e.EffectiveDate })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OrganizationId, e.Status, e.RetrievedAt })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.SourceType, e.RightsStatus })
            .HasFilter("[DeletedAt] IS NULL");

        // --- Relationships ---

        builder.HasMany(e => e.Sections)
            .WithOne(e => e.Document)
            .HasForeignKey(e => e.RuleSourceDocumentId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(e => e.Retrievals)
            .WithOne(e => e.Document)
            .HasForeignKey(e => e.RuleSourceDocumentId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
