using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="RuleSourceCitation"/>. BaseEntity supplies Id /
/// OrganizationId / audit columns / RecordState / PublicId / RowVersion; this
/// configuration layers the citation-specific scalars (<c>RuleSourceSectionId</c>,
/// <c>CitationType</c>, <c>CitationText</c>, <c>TargetUrl</c>) and the read-side
/// indexes.
///
/// <para>Indexes besides the unique PublicId:</para>
/// <list type="bullet">
///   <item><description>(RuleSourceSectionId, SortOrder) — "show citations for this
///   section in document order." Filtered to non-deleted since list queries don't
///   want archived rows.</description></item>
///   <item><description>(OrganizationId, CitationType) — cross-section citation
///   query. Filtered to non-deleted for the same reason.</description></item>
/// </list>
/// </summary>
public class RuleSourceCitationConfiguration : BaseEntityConfiguration<RuleSourceCitation>
{
    public override void Configure(EntityTypeBuilder<RuleSourceCitation> builder)
    {
        // Base configuration runs first; the settings below take precedence for the same columns.
        base.Configure(builder);

        builder.ToTable("RuleSourceCitations");

        builder.Property(e => e.OrganizationId).IsRequired();
        // Required, and it leads the document-order index below, so every citation must belong to
        // a section.
        builder.Property(e => e.RuleSourceSectionId).IsRequired();
        // Stored as the member name, at most 50 characters. Renaming a CitationType member strands
        // existing rows.
        builder.Property(e => e.CitationType).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(e => e.CitationText).IsRequired().HasMaxLength(1000);
        // Optional, up to 2048 characters; a longer URL fails on save.
        builder.Property(e => e.TargetUrl).HasMaxLength(2048);

        // Defense-in-depth unique-on-PublicId per BaseEntity's index pattern.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Section-detail projection: "show me citations sorted by document order".
        builder.HasIndex(e => new { e.RuleSourceSectionId, e.SortOrder })
            .HasFilter("[DeletedAt] IS NULL");

        // Cross-section citation discovery: "find every X citation in this org".
        builder.HasIndex(e => new { e.OrganizationId, e.CitationType })
            .HasFilter("[DeletedAt] IS NULL");
    }
}
