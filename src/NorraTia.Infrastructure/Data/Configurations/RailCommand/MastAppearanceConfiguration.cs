using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="MastAppearance"/>.
/// Table: <c>MastAppearances</c>.
/// Child rows in a many-to-one with <see cref="MastType"/>; one appearance
/// row per aspect. Cascade-deleted when the parent type is removed.
/// </summary>
public class MastAppearanceConfiguration : BaseEntityConfiguration<MastAppearance>
{
    /// <summary>
    /// Applies the shared base mapping first, so the soft-delete column named in the index filter
    /// comes from there.
    /// </summary>
    public override void Configure(EntityTypeBuilder<MastAppearance> builder)
    {
        base.Configure(builder);

        builder.ToTable("MastAppearances");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(a => a.OrganizationId)
            .IsRequired();

        // Required foreign key to the parent type; the relationship and its cascade delete are
        // configured on the MastType side.
        builder.Property(a => a.MastTypeId)
            .IsRequired();

        // The aspect code is compared as stored text in the unique index below, so codes that
        // differ only in spacing count as distinct aspects.
        builder.Property(a => a.AspectCode)
            .IsRequired()
            .HasMaxLength(50);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(a => a.OrganizationId)
            .HasDatabaseName("IX_MastAppearances_OrganizationId");

        // Unique per (MastType, AspectCode) when not soft-deleted so the
        // authoring UI cannot save two rows for the same aspect on the same
        // type. Filtered to live rows so a soft-deleted row does not block a
        // re-add of the same aspect.
        builder.HasIndex(a => new { a.MastTypeId, a.AspectCode })
            .IsUnique()
            .HasFilter($"[{nameof(MastAppearance.DeletedAt)}] IS NULL")
            .HasDatabaseName("UX_MastAppearances_MastType_Aspect");
    }
}
