using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Casey;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core entity configuration for <see cref="EraPersonaAvatar"/>.
/// Maps to the <c>CaseyAvatarRegistry</c> table.
///
/// <para>Key design points:</para>
/// <list type="bullet">
///   <item><description>
///     One "current" avatar per era+org combination (filtered unique index on
///     EraCode + OrganizationId + IsCurrent).
///   </description></item>
///   <item><description>
///     Soft-delete query filter prevents deleted avatars from appearing in any LINQ query.
///   </description></item>
/// </list>
/// </summary>
public class EraPersonaAvatarConfiguration : BaseEntityConfiguration<EraPersonaAvatar>
{
    public override void Configure(EntityTypeBuilder<EraPersonaAvatar> builder)
    {
        // Runs the shared base mapping first so the overrides below (table name, filters) are
        // applied on top of it rather than replaced by it.
        base.Configure(builder);

        // The table name differs from the entity name; raw SQL and the index names below must use
        // this table.
        builder.ToTable("CaseyAvatarRegistry");

        // ── Tenant scoping ─────────────────────────────────────────────────
        builder.Property(a => a.OrganizationId)
            .IsRequired(false);

        // ── Era / display columns ──────────────────────────────────────────
        builder.Property(a => a.EraCode)
            .IsRequired()
            .HasMaxLength(32);

        // No max length, so this maps to nvarchar(max); such a column cannot be an index key.
        builder.Property(a => a.BlobUri)
            .IsRequired();

        // Over 64 characters fails on save under SQL Server, since the column is nvarchar(64).
        builder.Property(a => a.GenerationModel)
            .IsRequired()
            .HasMaxLength(64);

        builder.Property(a => a.Prompt)
            .IsRequired();
            // Prompt text can be unbounded; stored as nvarchar(max) (no MaxLength).

        builder.Property(a => a.Version)
            .IsRequired()
            .HasMaxLength(32);

        // ── Lifecycle ──────────────────────────────────────────────────────
        builder.Property(a => a.IsCurrent)
            .IsRequired()
            .HasDefaultValue(false);

        // Required with no default, so every insert must set it; the timeline index below orders
        // on it.
        builder.Property(a => a.GeneratedAt)
            .IsRequired();

        // ── Indexes ────────────────────────────────────────────────────────

        // Partial unique index: one current avatar per era+org.
        // WHERE IsCurrent = 1 AND DeletedAt IS NULL
        builder.HasIndex(a => new { a.EraCode, a.OrganizationId, a.IsCurrent })
            .IsUnique()
            .HasDatabaseName("UX_CaseyAvatarRegistry_EraCode_Org_Current")
            .HasFilter("[IsCurrent] = 1 AND [DeletedAt] IS NULL");

        // Non-unique index to speed up "all current avatars for an org" queries.
        builder.HasIndex(a => new { a.OrganizationId, a.IsCurrent })
            .HasDatabaseName("IX_CaseyAvatarRegistry_Org_Current")
            .HasFilter("[DeletedAt] IS NULL");

        // Index for era timeline queries (ordered by GeneratedAt).
        builder.HasIndex(a => new { a.EraCode, a.GeneratedAt })
            .HasDatabaseName("IX_CaseyAvatarRegistry_EraCode_GeneratedAt")
            .HasFilter("[DeletedAt] IS NULL");

        // ── Soft-delete query filter ────────────────────────────────────────
        // Prevents any LINQ query against EraPersonaAvatars from returning
        // rows where DeletedAt is set.  Use .IgnoreQueryFilters() for views
        // that need to see deleted records.
        builder.HasQueryFilter(a => a.DeletedAt == null);
    }
}
