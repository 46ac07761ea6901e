/*
 * Maps commodity crosswalk rows onto the CommodityCrosswalks table, storing both enum properties
 * as their names and building three indexes whose filters decide which rows count toward
 * uniqueness.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF mapping for <see cref="CommodityCrosswalk"/>.
/// <para>Filtered-unique (RspCode, Scheme, ExternalCode) per org excluding
/// soft-deleted rows, plus supporting per-RSP and PublicId indexes.</para></summary>
public class CommodityCrosswalkConfiguration : BaseEntityConfiguration<CommodityCrosswalk>
{
    public override void Configure(EntityTypeBuilder<CommodityCrosswalk> builder)
    {
        base.Configure(builder);

        builder.ToTable("CommodityCrosswalks");

        builder.Property(c => c.RspCode)
            .IsRequired()
            .HasMaxLength(12);

        // Stored as the enum member's name, so a member name longer than 20 characters would not
        // fit the column.
        builder.Property(c => c.Scheme)
            .HasConversion<string>()
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(c => c.ExternalCode)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(c => c.MatchLevel)
            .HasConversion<string>()
            .IsRequired()
            .HasMaxLength(20);

        builder.HasIndex(c => c.RspCode)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_CommodityCrosswalks_RspCode");

        // OrganizationId leads the key, so two organizations may map the same RspCode, Scheme and
        // ExternalCode, and soft-deleting a row frees its key for a new live row.
        builder.HasIndex(c => new { c.OrganizationId, c.RspCode, c.Scheme, c.ExternalCode })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_CommodityCrosswalks_Key");

        // Left unfiltered, so a soft-deleted row still reserves its PublicId.
        builder.HasIndex(c => c.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_CommodityCrosswalks_PublicId");
    }
}
