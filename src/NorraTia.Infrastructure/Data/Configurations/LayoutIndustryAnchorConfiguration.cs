/*
 * Maps the anchor rows linking a layout industry to an economy industry onto the
 * dbo.LayoutIndustryAnchors table, adding column limits and soft-delete-filtered indexes to the
 * shared base configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
namespace NorraTia.Infrastructure.Data.Configurations;
public class LayoutIndustryAnchorConfiguration : BaseEntityConfiguration<LayoutIndustryAnchor>
{
    public override void Configure(EntityTypeBuilder<LayoutIndustryAnchor> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutIndustryAnchors", "dbo");

        // The column holds five digits with four after the point, so shares go up to 9.9999, for
        // example 0.2500.
        builder.Property(e => e.DemandShare).HasPrecision(5, 4);
        builder.Property(e => e.EffectiveFromEra).HasMaxLength(50);
        builder.Property(e => e.EffectiveToEra).HasMaxLength(50);
        builder.Property(e => e.OrganizationId).IsRequired();

        // A given industry can be attached to a specific target industry
        // only once among non-deleted rows.
        builder.HasIndex(e => new { e.LayoutIndustryId, e.AnchoredEconomyIndustryId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // This index is not unique and covers only rows whose DeletedAt is null, so lookups by
        // target industry skip removed anchors.
        builder.HasIndex(e => e.AnchoredEconomyIndustryId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
