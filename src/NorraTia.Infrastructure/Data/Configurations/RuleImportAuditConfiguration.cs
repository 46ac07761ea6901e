using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="RuleImportAudit"/>.
///
/// BaseEntity supplies Id / OrganizationId / audit columns / RecordState / RowVersion;
/// this configuration layers the immutable-after-create scalars
/// (<c>PreviewId</c>, <c>PayloadMode</c>, <c>JsonArchiveBlob</c>, the per-bucket
/// aggregate counts, <c>DurationMs</c>), the projection indexes (per-rulebook
/// chronological read, per-org chronological read, partial-index lookup on
/// <c>PreviewId</c>) and the FKs to <see cref="SystemRulebook"/> and
/// <see cref="RuleImportPreview"/> without cascade.
///
/// Each aggregate is persisted as a separate non-nullable column rather than buried
/// in a JSON blob, so an analytics query like "show me the import history of rule X
/// with counts" is a relational scan rather than a JSON-extract pass.
/// </summary>
public sealed class RuleImportAuditConfiguration : BaseEntityConfiguration<RuleImportAudit>
{
    /// <summary>
    /// Every column set here is written once when the audit row is created. The relationships use
    /// NoAction so that audit history outlives its rulebook and preview.
    /// </summary>
    public override void Configure(EntityTypeBuilder<RuleImportAudit> builder)
    {
        base.Configure(builder);

        // The table name is singular, unlike the sibling tables; raw SQL and migrations must use
        // it exactly as written.
        builder.ToTable("RuleImportAudit", "dbo");

        // ---- Target + cross-link (BaseEntity's OrganizationId covers the org side;
        //      PreviewId nullable for audit-only rows) ----------------------------------
        builder.Property(e => e.SystemRulebookId).IsRequired();
        builder.Property(e => e.OrganizationId).IsRequired(); // explicit for emphasis — BaseEntity already configures
        // Left nullable for audit-only rows. Both the filtered PreviewId index and the optional FK
        // below depend on null being allowed.
        builder.Property(e => e.PreviewId);

        // ---- Snapshot ----------------------------------------------------------------
        builder.Property(e => e.SourceKind).IsRequired();
        builder.Property(e => e.PayloadMode).IsRequired();
        builder.Property(e => e.JsonArchiveBlob).IsRequired(); // NVARCHAR(MAX)

        // ---- Counters (all ints) -----------------------------------------------------
        builder.Property(e => e.CountAdded).IsRequired();
        builder.Property(e => e.CountCosmetic).IsRequired();
        builder.Property(e => e.CountSemantic).IsRequired();
        builder.Property(e => e.CountRetired).IsRequired();
        builder.Property(e => e.CountSkipped).IsRequired();
        builder.Property(e => e.CountValidationWarningsApplied).IsRequired();
        builder.Property(e => e.WarningsJsonBlob); // NVARCHAR(MAX); nullable
        builder.Property(e => e.DurationMs).IsRequired();

        // ---- Attribution -------------------------------------------------------------
        builder.Property(e => e.AppliedAt).IsRequired();
        // 450 characters, the same width as ChangedBy on change events, so the same user id fits
        // in both.
        builder.Property(e => e.AppliedBy).IsRequired().HasMaxLength(450);

        // ---- Indexes (history-per-rulebook chronologically + the org-wide audit
        //      feed + the cheap preview→audit lookup) ----------------------------------

        // Defense-in-depth unique-on-PublicId per BaseEntity's index pattern.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // (SystemRulebookId, AppliedAt desc): "history of imports for rule X with counts" —
        // the primary read for the per-rulebook audit UI and for analytics queries.
        builder.HasIndex(e => new { e.SystemRulebookId, e.AppliedAt })
            .IsDescending(false, true);

        // (OrganizationId, AppliedAt desc): org-wide audit feed
        builder.HasIndex(e => new { e.OrganizationId, e.AppliedAt })
            .IsDescending(false, true);

        // (PreviewId): cheap lookup of "did this preview get applied, and if so what
        // came of it". Filtered to non-null.
        builder.HasIndex(e => e.PreviewId)
            .HasFilter("[PreviewId] IS NOT NULL");

        // FKs without navigations and without cascade, so audit rows survive their
        // rulebook and preview.
        builder.HasOne<SystemRulebook>()
            .WithMany()
            .HasForeignKey(e => e.SystemRulebookId)
            .OnDelete(DeleteBehavior.NoAction);

        // With NoAction, deleting a preview or rulebook that an audit row still references fails
        // in the database. The audit row is never nulled or deleted.
        builder.HasOne<RuleImportPreview>()
            .WithMany()
            .HasForeignKey(e => e.PreviewId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
