/*
 * Maps session-scoped NPC skills to dbo.NpcSessionSkills with the same kind of required columns,
 * defaults, DeletedAt-filtered indexes and soft-delete query filter as the memory table, plus a
 * nullable Code column, a Source enum stored as text and a nullable PromotedToBaselineAt
 * timestamp.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Infrastructure.Data.Configurations.Npc;

/// <summary>
/// EF config for <c>NpcSessionSkill</c> — the session-scoped
/// table for discovered skills, promoted to <c>NpcRoleSkillBaseline</c> only
/// once proven. Mirrors <see cref="NpcSessionMemoryConfiguration"/>'s posture:
/// open-ended content columns left unbounded (no HasMaxLength).
/// </summary>
public class NpcSessionSkillConfiguration : BaseEntityConfiguration<NpcSessionSkill>
{
    public override void Configure(EntityTypeBuilder<NpcSessionSkill> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcSessionSkills", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.OpsSessionId).IsRequired();
        builder.Property(e => e.NpcPersonaId).IsRequired();
        builder.Property(e => e.Path).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(128);
        builder.Property(e => e.Description).IsRequired();
        builder.Property(e => e.Code);
        // A value of 0 equals the float default, so EF omits it on insert and the row gets 0.5.
        builder.Property(e => e.Effectiveness).IsRequired().HasDefaultValue(0.5f);
        // The enum is stored by member name, so names longer than 32 characters would not fit the
        // column.
        builder.Property(e => e.Source).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Importance).IsRequired().HasDefaultValue(5);
        builder.Property(e => e.MutationHistoryJson).IsRequired().HasDefaultValue("[]");
        builder.Property(e => e.PromotedToBaselineAt);

        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OpsSessionId, e.NpcPersonaId }).HasFilter("[DeletedAt] IS NULL");
        // Filtered to promoted, non-deleted rows, so rows with a null PromotedToBaselineAt add
        // nothing to this index.
        builder.HasIndex(e => e.PromotedToBaselineAt).HasFilter("[DeletedAt] IS NULL AND [PromotedToBaselineAt] IS NOT NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
