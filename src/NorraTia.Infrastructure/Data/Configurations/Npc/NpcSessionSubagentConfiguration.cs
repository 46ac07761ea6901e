/*
 * Maps session-local NPC subagents to dbo.NpcSessionSubagents, following the skill table's pattern
 * of required columns, defaults, two DeletedAt-filtered indexes and a soft-delete query filter,
 * but with no promotion timestamp. Extra columns hold the handler type, turn limit, tool list
 * JSON, system instructions, directive and return-condition text, and a builtin flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Infrastructure.Data.Configurations.Npc;

/// <summary>
/// EF config for <c>NpcSessionSubagent</c> — session-local only,
/// no promotion step exists for subagents. Mirrors
/// <see cref="NpcSessionSkillConfiguration"/>'s posture minus the baseline
/// timestamp: open-ended content columns left unbounded.
/// </summary>
public class NpcSessionSubagentConfiguration : BaseEntityConfiguration<NpcSessionSubagent>
{
    public override void Configure(EntityTypeBuilder<NpcSessionSubagent> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcSessionSubagents", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.OpsSessionId).IsRequired();
        builder.Property(e => e.NpcPersonaId).IsRequired();
        builder.Property(e => e.Path).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(128);
        builder.Property(e => e.Description).IsRequired();
        builder.Property(e => e.Source).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Importance).IsRequired().HasDefaultValue(5);
        // HandlerType is saved as its enum member name, limited to 16 characters, half the room
        // given to Source.
        builder.Property(e => e.HandlerType).IsRequired().HasConversion<string>().HasMaxLength(16);
        // An explicit MaxTurns of 0 is the int default, so EF skips it on insert and the database
        // stores 10.
        builder.Property(e => e.MaxTurns).IsRequired().HasDefaultValue(10);
        builder.Property(e => e.AvailableToolsJson).IsRequired().HasDefaultValue("[]");
        builder.Property(e => e.SystemInstructions).IsRequired();
        builder.Property(e => e.Directive).IsRequired();
        builder.Property(e => e.ReturnCondition).IsRequired();
        // The default false equals the bool default, so it only matters for rows inserted outside
        // EF.
        builder.Property(e => e.IsBuiltin).IsRequired().HasDefaultValue(false);
        builder.Property(e => e.MutationHistoryJson).IsRequired().HasDefaultValue("[]");

        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OpsSessionId, e.NpcPersonaId }).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
