/*
 * Maps per-session NPC memories to dbo.NpcSessionMemory, marking required columns, giving defaults
 * to the JSON, importance and step columns, and hiding soft-deleted rows from LINQ queries. Both
 * indexes skip rows that have a DeletedAt value, matching the query filter, so they cover just the
 * rows those queries can see.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Infrastructure.Data.Configurations.Npc;

/// <summary>
/// EF config for <see cref="NpcSessionMemory"/>. The free-form
/// Content/TagsJson columns are deliberately unbounded (no HasMaxLength).
/// </summary>
public class NpcSessionMemoryConfiguration : BaseEntityConfiguration<NpcSessionMemory>
{
    public override void Configure(EntityTypeBuilder<NpcSessionMemory> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcSessionMemory", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.OpsSessionId).IsRequired();
        builder.Property(e => e.NpcPersonaId).IsRequired();
        builder.Property(e => e.Path).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Title).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Content).IsRequired();
        builder.Property(e => e.LocationName).HasMaxLength(128);
        builder.Property(e => e.LocationX);
        builder.Property(e => e.LocationY);
        // EF leaves a property at its CLR default out of the INSERT when a database default
        // exists, so a null TagsJson is stored as "[]" and an Importance of 0 becomes 5.
        builder.Property(e => e.TagsJson).IsRequired().HasDefaultValue("[]");
        builder.Property(e => e.Importance).IsRequired().HasDefaultValue(5);
        builder.Property(e => e.LastModifiedStep).IsRequired().HasDefaultValue(0);
        builder.Property(e => e.MutationHistoryJson).IsRequired().HasDefaultValue("[]");

        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OpsSessionId, e.NpcPersonaId }).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
