using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Infrastructure.Data.Configurations.Npc;

/// <summary>
/// EF config for the permanent skill baseline. One row per
/// (Role, Era, Path) — the "promotion store" a skill graduates into once
/// it's proven, carrying an organization-scoped audit of who promoted it.
///
/// Distinct from <see cref="NpcSessionSkillConfiguration"/>'s
/// <c>PromotedToBaselineAt</c> marker (which is a one-way "already promoted"
/// flag scoped to a single session): this table holds the catalog entries,
/// scoped by (Role, Era) so roles from different eras never bleed into each other.
/// </summary>
public class NpcRoleSkillBaselineConfiguration : BaseEntityConfiguration<NpcRoleSkillBaseline>
{
    public override void Configure(EntityTypeBuilder<NpcRoleSkillBaseline> builder)
    {
        // The base configuration runs first so the table, index and filter settings below layer on
        // top of whatever it sets up.
        base.Configure(builder);

        builder.ToTable("NpcRoleSkillBaseline", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RoleCode).IsRequired().HasMaxLength(64);
        // Era is stored as its enum name, so renaming an enum member changes the stored text and
        // orphans existing rows; names must fit in 32 characters.
        builder.Property(e => e.Era).IsRequired().HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.Path).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(128);
        builder.Property(e => e.Description).IsRequired();
        // The 0.5 default applies only when the database supplies the value; with a non-nullable
        // float, EF may treat a 0 as unset and let the database default win.
        builder.Property(e => e.Effectiveness).IsRequired().HasDefaultValue(0.5f);
        builder.Property(e => e.PromotedFromSkillId);
        builder.Property(e => e.PromotedByUserId).IsRequired();
        builder.Property(e => e.PromotedAt).IsRequired();
        builder.Property(e => e.PromotionNotes);

        // Hot read path: "every promoted skill for this role+era at this org".
        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
        // Serves the per-role, per-era lookup; soft-deleted rows are left out so the index stays
        // small.
        builder.HasIndex(e => new { e.OrganizationId, e.RoleCode, e.Era }).HasFilter("[DeletedAt] IS NULL");

        // One canonical (Role, Era, Path) entry per org among non-deleted rows.
        builder.HasIndex(e => new { e.OrganizationId, e.RoleCode, e.Era, e.Path })
            .HasFilter("[DeletedAt] IS NULL")
            .IsUnique();

        // Soft-deleted rows vanish from every query; use IgnoreQueryFilters to reach them, for
        // example to restore an entry that would otherwise clash on Path.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
