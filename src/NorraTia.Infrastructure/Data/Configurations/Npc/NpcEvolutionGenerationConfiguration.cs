/*
 * Maps the NpcEvolutionGeneration entity onto the dbo.NpcEvolutionLog table after the shared base
 * configuration runs. It requires the identifying columns, the timestamp and the store-counts
 * JSON, leaves the four pass JSON columns optional, and indexes rows by organization and by
 * session, persona and generation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Infrastructure.Data.Configurations.Npc;

public class NpcEvolutionGenerationConfiguration : BaseEntityConfiguration<NpcEvolutionGeneration>
{
    public override void Configure(EntityTypeBuilder<NpcEvolutionGeneration> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcEvolutionLog", "dbo");

        builder.Property(a => a.OrganizationId).IsRequired();
        builder.Property(a => a.OpsSessionId).IsRequired();
        builder.Property(a => a.NpcPersonaId).IsRequired();
        builder.Property(a => a.Generation).IsRequired();
        builder.Property(a => a.StepNumber).IsRequired();
        builder.Property(a => a.OccurredAtUtc).IsRequired();
        builder.Property(a => a.PromptPassJson);
        builder.Property(a => a.SubagentsPassJson);
        builder.Property(a => a.SkillsPassJson);
        builder.Property(a => a.MemoryPassJson);
        builder.Property(a => a.StoreCountsJson).IsRequired();

        builder.HasIndex(a => a.OrganizationId);
        // Column order matters here: queries that filter on OpsSessionId, optionally narrowed by
        // persona and then generation, can seek this index. The index is not unique, so one
        // generation can hold several rows.
        builder.HasIndex(a => new { a.OpsSessionId, a.NpcPersonaId, a.Generation });
    }
}
