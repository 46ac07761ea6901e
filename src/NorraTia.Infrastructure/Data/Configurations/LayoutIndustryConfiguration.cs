/*
 * Adds indexes on three nullable identifier columns of the industry mapping, each filtered so that
 * null values are not indexed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
namespace NorraTia.Infrastructure.Data.Configurations;
public class LayoutIndustryConfiguration : BaseEntityConfiguration<LayoutIndustry>
{
    public override void Configure(EntityTypeBuilder<LayoutIndustry> builder)
    {
        base.Configure(builder);

        builder.Property(e => e.AnchorEconomyIndustryId);

        // This filter also drops soft-deleted rows, unlike the BlockId and SourceCellId indexes
        // below, which still include them.
        builder.HasIndex(e => e.AnchorEconomyIndustryId)
            .HasFilter("[DeletedAt] IS NULL AND [AnchorEconomyIndustryId] IS NOT NULL");

        builder.Property(e => e.BlockId);
        builder.HasIndex(e => e.BlockId)
            .HasFilter("[BlockId] IS NOT NULL");

        builder.Property(e => e.SourceCellId);
        builder.HasIndex(e => e.SourceCellId)
            .HasFilter("[SourceCellId] IS NOT NULL");
    }
}
