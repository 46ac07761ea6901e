using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="MastType"/>.
/// Table: <c>MastTypes</c>.
/// Aggregate root owning its <see cref="MastAppearance"/> rows, which are
/// deleted via cascade. Scoped per organization.
/// </summary>
public class MastTypeConfiguration : BaseEntityConfiguration<MastType>
{
    public override void Configure(EntityTypeBuilder<MastType> builder)
    {
        base.Configure(builder);

        builder.ToTable("MastTypes");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(m => m.OrganizationId)
            .IsRequired();

        // The name is unique only among live rows of one organization, per the filtered index
        // below, so a soft-deleted name can be reused.
        builder.Property(m => m.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(m => m.Description)
            .HasMaxLength(500);

        // Optional; at most 255 characters are kept for the source file name.
        builder.Property(m => m.SourceFileName)
            .HasMaxLength(255);

        // ── Navigation / aggregate ─────────────────────────────────────
        builder.HasMany(m => m.Appearances)
            .WithOne()
            .HasForeignKey(a => a.MastTypeId)
            .OnDelete(DeleteBehavior.Cascade);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(m => m.OrganizationId)
            .HasDatabaseName("IX_MastTypes_OrganizationId");

        // Unique per (OrganizationId, Name) when not soft-deleted. Different
        // organizations may reuse the same name; live rows in the same org
        // must be distinct so the authoring UI cannot save two types named
        // "Standard CSX".
        builder.HasIndex(m => new { m.OrganizationId, m.Name })
            .IsUnique()
            .HasFilter($"[{nameof(MastType.DeletedAt)}] IS NULL")
            .HasDatabaseName("UX_MastTypes_Org_Name");
    }
}
