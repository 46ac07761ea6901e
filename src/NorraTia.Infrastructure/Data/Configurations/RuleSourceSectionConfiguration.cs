/*
 * Maps the sections a rule source document is split into to the RuleSourceSections table, each
 * section bound to one document and one organization. Indexes cover only rows that are not
 * soft-deleted. Citations refer back to a section with restricted deletes, so a section that still
 * has citations cannot be removed at the database level.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RuleSourceSectionConfiguration : BaseEntityConfiguration<RuleSourceSection>
{
    public override void Configure(EntityTypeBuilder<RuleSourceSection> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleSourceSections");

        // --- Properties ---

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RuleSourceDocumentId).IsRequired();
        builder.Property(e => e.SectionKey).IsRequired().HasMaxLength(200);
        builder.Property(e => e.SectionNumber).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Heading).IsRequired().HasMaxLength(500);
        builder.Property(e => e.SubpartKey).HasMaxLength(100);
        builder.Property(e => e.SubpartHeading).HasMaxLength(1000);
        builder.Property(e => e.SourceUrl).HasMaxLength(2048);
        // Unlike the other text columns here, the section text has no maximum length set.
        builder.Property(e => e.FullText).IsRequired();
        builder.Property(e => e.ContentHash).IsRequired().HasMaxLength(64);

        // --- Indexes ---

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // Section keys are unique within a live document, while two different documents may reuse
        // the same key.
        builder.HasIndex(e => new { e.RuleSourceDocumentId, e.SectionKey })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OrganizationId, e.SectionNumber })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.RuleSourceDocumentId, e.SortOrder })
            .HasFilter("[DeletedAt] IS NULL");

        // --- Relationships ---

        builder.HasMany(e => e.Citations)
            .WithOne(e => e.Section)
            .HasForeignKey(e => e.RuleSourceSectionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
