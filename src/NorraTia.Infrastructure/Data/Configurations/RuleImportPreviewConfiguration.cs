using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="RuleImportPreview"/>. BaseEntity supplies Id /
/// OrganizationId / audit columns / RecordState / RowVersion; this configuration
/// layers the preview-specific scalars (<c>SystemRulebookId</c>, <c>SourceKind</c>,
/// <c>PayloadMode</c>, the three blobs, <c>ExpiresAt</c>, <c>AppliedAt</c>) and
/// the read-side indexes (per-rulebook chronological history +
/// per-org chronological history + a sweep index on expiry).
///
/// Preview is a SoftDelete-shape entity: a query filter on <see cref="BaseEntity.DeletedAt"/>
/// hides deleted rows. Application queries opt out via <c>IgnoreQueryFilters()</c>
/// when they need to see them.
///
/// The optional navigation back to <see cref="SystemRulebook"/> is configured as an
/// FK without cascade (<c>DeleteBehavior.NoAction</c>) — preview rows survive their
/// rulebook so the audit trail stays intact.
/// </summary>
public sealed class RuleImportPreviewConfiguration : BaseEntityConfiguration<RuleImportPreview>
{
    /// <summary>
    /// The query filter at the end hides rows with DeletedAt set from every query and Include. Only
    /// IgnoreQueryFilters() brings them back.
    /// </summary>
    public override void Configure(EntityTypeBuilder<RuleImportPreview> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleImportPreviews", "dbo");

        // ---- Target + scope --------------------------------------------------------------
        builder.Property(e => e.SystemRulebookId).IsRequired();
        // Required here to match BaseEntity; both lengthen nothing and change no column.
        builder.Property(e => e.OrganizationId).IsRequired(); // explicit for emphasis — BaseEntity already configures

        // ---- Snapshot --------------------------------------------------------------------
        builder.Property(e => e.SourceKind).IsRequired();
        builder.Property(e => e.PayloadMode).IsRequired();

        // ---- The three server-side blobs the apply step reads ----------------------------
        builder.Property(e => e.UploadedJsonBlob).IsRequired(); // NVARCHAR(MAX)
        // Left nullable so a preview can be saved holding only the upload, before any diff or
        // validation result exists.
        builder.Property(e => e.DiffJsonBlob);                  // NVARCHAR(MAX)
        builder.Property(e => e.ValidationJsonBlob);            // NVARCHAR(MAX)

        // PerRuleDecisionsJson — same NVARCHAR(MAX) treatment for consistency with the
        // rest of the blobs.
        builder.Property(e => e.PerRuleDecisionsJson);

        // ---- Cross-link to the authoring session (nullable) ------------------------------
        builder.Property(e => e.WebbAuthoringSessionId);

        // ---- Lifecycle -------------------------------------------------------------------
        builder.Property(e => e.ExpiresAt).IsRequired();
        // Null means not yet applied. The sweep index below covers only those rows, so setting
        // AppliedAt takes a preview out of the expiry sweep.
        builder.Property(e => e.AppliedAt);

        // ---- Indexes (history-screen + sweep-job queries) --------------------------------

        // Defense-in-depth unique-on-PublicId per BaseEntity's index pattern.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // (SystemRulebookId, CreatedAt desc): "history of all imports for rule X, most recent first"
        builder.HasIndex(e => new { e.SystemRulebookId, e.CreatedAt })
            .IsDescending(false, true);

        // (OrganizationId, CreatedAt desc): org-wide history screen / "all my imports this
        // quarter" analytics view.
        builder.HasIndex(e => new { e.OrganizationId, e.CreatedAt })
            .IsDescending(false, true);

        // Filtered ExpiresAt sweep index — partial index on non-applied rows so the scan
        // stays cheap as the row count grows across applies.
        builder.HasIndex(e => e.ExpiresAt)
            .HasFilter("[AppliedAt] IS NULL");

        // FK to SystemRulebook without cascade. Preview rows survive their rulebook so the
        // audit trail stays intact.
        builder.HasOne(e => e.SystemRulebook)
            .WithMany()
            .HasForeignKey(e => e.SystemRulebookId)
            .OnDelete(DeleteBehavior.NoAction);

        // ---- SoftDelete audit shape ------------------------------------------------------
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
