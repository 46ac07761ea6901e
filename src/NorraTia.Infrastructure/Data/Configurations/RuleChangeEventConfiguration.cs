using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="RuleChangeEvent"/>. BaseEntity supplies Id / OrganizationId /
/// audit columns / RecordState / PublicId / RowVersion; this configuration layers the
/// event-row-specific scalars (<c>EntityType</c>, <c>EntityId</c>, <c>ChangeType</c>,
/// <c>ChangedFieldsJson</c>, <c>ChangedBy</c>, <c>ChangedAt</c>, <c>CaseyConversationId</c>,
/// <c>Notes</c>) and the read-side indexes.
///
/// <para>Indexes:</para>
/// <list type="bullet">
///   <item><description>(PublicId) unique.</description></item>
///   <item><description>(EntityType, EntityId, ChangedAt desc) — "history of change for a specific rule."</description></item>
///   <item><description>(CaseyConversationId) filtered <c>CaseyConversationId IS NOT NULL</c> — "all rule changes a given Casey conversation produced."</description></item>
///   <item><description>(OrganizationId, ChangedAt desc) — "org-wide change feed."</description></item>
///   <item><description>(ChangedBy, ChangedAt desc) — "all rule changes by a given user."</description></item>
/// </list>
/// </summary>
public sealed class RuleChangeEventConfiguration : BaseEntityConfiguration<RuleChangeEvent>
{
    /// <summary>
    /// Base configuration runs first; the calls below add to it or override it for the same
    /// columns.
    /// </summary>
    public override void Configure(EntityTypeBuilder<RuleChangeEvent> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleChangeEvents", "dbo");

        // ---- Polymorphic target ----------------------------------------------------------------
        builder.Property(e => e.OrganizationId).IsRequired();
        // Stored as the member name, up to 32 characters. Renaming a member strands the rows that
        // hold the old name, and a name longer than 32 won't fit.
        builder.Property(e => e.EntityType)
            .HasConversion<string>()
            .HasMaxLength(32)
            .IsRequired();
        builder.Property(e => e.EntityId).IsRequired();

        // ---- Change classification -------------------------------------------------------------
        builder.Property(e => e.ChangeType)
            .HasConversion<string>()
            .HasMaxLength(32)
            .IsRequired();
        builder.Property(e => e.ChangedFieldsJson); // NVARCHAR(MAX); nullable for created/deleted rows

        // ---- Attribution -----------------------------------------------------------------------
        builder.Property(e => e.ChangedBy).HasMaxLength(450);
        // Required because three of the indexes below end on it, descending, to return the newest
        // change first.
        builder.Property(e => e.ChangedAt).IsRequired();
        // Usually null; only rows that carry an id enter the filtered index below, which keeps
        // that index small.
        builder.Property(e => e.CaseyConversationId).HasMaxLength(64);
        // Free text capped at 2048 characters; longer notes fail on save instead of being cut
        // short.
        builder.Property(e => e.Notes).HasMaxLength(2048);

        // ---- Indexes ---------------------------------------------------------------------------
        builder.HasIndex(e => e.PublicId).IsUnique();

        // (EntityType, EntityId, ChangedAt desc): "history of change for a specific rule."
        builder.HasIndex(e => new { e.EntityType, e.EntityId, e.ChangedAt }).IsDescending(false, false, true);

        // CaseyConversationId (filtered): "all rule changes from a given Casey conversation."
        builder.HasIndex(e => e.CaseyConversationId)
            .HasFilter("[CaseyConversationId] IS NOT NULL");

        // (OrganizationId, ChangedAt desc): "org-wide change feed."
        builder.HasIndex(e => new { e.OrganizationId, e.ChangedAt }).IsDescending(false, true);

        // (ChangedBy, ChangedAt desc): "all rule changes by a given user" without a full-table scan.
        builder.HasIndex(e => new { e.ChangedBy, e.ChangedAt }).IsDescending(false, true);
    }
}
