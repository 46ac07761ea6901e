using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for IncidentRetrospective.
/// Schema:
/// - Table: dbo.IncidentRetrospectives
/// - Global query filter (soft delete via BaseEntity.DeletedAt)
/// - PublicId, IncidentChainId, and (IncidentChainId, Status) indexes, same filter.
/// - UQ_IncidentRetrospectives_PublishedPerChain: filtered unique index on IncidentChainId
///   WHERE DeletedAt IS NULL AND Status = 'Published'. Enforces at most one published
///   retrospective per chain.
/// - Status stored as string (max length 20).
/// </summary>
public class IncidentRetrospectiveConfiguration : BaseEntityConfiguration<IncidentRetrospective>
{
    /// <summary>
    /// Calls base.Configure first so the shared BaseEntity mapping is in place before this type
    /// adds its own table, columns and indexes.
    /// </summary>
    public override void Configure(EntityTypeBuilder<IncidentRetrospective> builder)
    {
        base.Configure(builder);

        builder.ToTable("IncidentRetrospectives", "dbo");

        // Required fields
        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.IncidentChainId)
            .IsRequired();

        builder.Property(e => e.GeneratedAt)
            .IsRequired();

        builder.Property(e => e.CauseAnalysis)
            .IsRequired();

        builder.Property(e => e.ConsequenceSummary)
            .IsRequired();

        builder.Property(e => e.LessonsLearned)
            .IsRequired();

        // Optional, unlike the analysis text fields above; at most 500 characters.
        builder.Property(e => e.EraReferenceCitation)
            .HasMaxLength(500);

        builder.Property(e => e.EraReferenceContext)
            .HasMaxLength(2000);

        // Required and capped at 100 characters, so longer generator identifiers fail on save.
        builder.Property(e => e.GeneratedBy)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.PromptVersion)
            .HasMaxLength(50);

        // Stored as the enum name, so the filtered unique index below compares against the literal
        // 'Published'; renaming that enum member would silently stop the index from matching.
        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.PublishedAt);

        // PublicId - unique among non-soft-deleted rows (BaseEntity convention)
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // UQ_IncidentRetrospectives_PublishedPerChain - filtered unique index.
        // Business invariant: at most one Published retrospective per incident chain.
        // Rows in any other status are excluded from the filter, so a chain can hold
        // any number of them.
        builder.HasIndex(e => e.IncidentChainId)
            .IsUnique()
            .HasDatabaseName("UQ_IncidentRetrospectives_PublishedPerChain")
            .HasFilter("[DeletedAt] IS NULL AND [Status] = 'Published'");

        // Serves status-within-chain lookups; it is not unique, so non-published rows of one chain
        // may repeat any status.
        builder.HasIndex(e => new { e.IncidentChainId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");

        // Supports organization-scoped queries by GeneratedAt.
        builder.HasIndex(e => new { e.OrganizationId, e.GeneratedAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Supports lookups by Status.
        builder.HasIndex(e => e.Status)
            .HasFilter("[DeletedAt] IS NULL");

        // Soft delete query filter
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
