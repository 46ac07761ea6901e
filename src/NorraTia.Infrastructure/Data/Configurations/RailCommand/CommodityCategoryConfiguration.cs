using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF mapping for the CommodityCategory catalog.
/// <para>Persistence is split into Domain entity + Infrastructure
/// configuration, hence no <c>[Table]</c> attribute.</para>
/// <para>No global query filter: soft-delete exclusion is applied at each
/// read site.</para>
/// </summary>
public class CommodityCategoryConfiguration : BaseEntityConfiguration<CommodityCategory>
{
    public override void Configure(EntityTypeBuilder<CommodityCategory> builder)
    {
        // Runs the shared base mapping first; the per-entity calls below then add to or override
        // it.
        base.Configure(builder);

        builder.ToTable("CommodityCategories");

        // Code is capped at two characters, so a longer value fails on save rather than being
        // truncated.
        builder.Property(c => c.Code)
            .IsRequired()
            .HasMaxLength(2);

        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(120);

        builder.Property(c => c.ShortName)
            .HasMaxLength(15);

        // Explicit string conversion keeps the DB values stable if the enum
        // is ever reordered.
        builder.Property(c => c.DefaultProductionRole)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(c => c.Notes)
            .HasMaxLength(500);

        // Unique Code among rows that are not soft-deleted.
        builder.HasIndex(c => c.Code)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_CommodityCategories_Code");

        // Unfiltered, so a soft-deleted row still holds its PublicId and a new row cannot reuse
        // it.
        builder.HasIndex(c => c.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_CommodityCategories_PublicId");
    }
}
