/*
 * Maps monthly region-to-region freight totals to dbo.AggregateFlows, with length limits on the
 * region, commodity and mode codes and an optional link to an owning organization. A filtered
 * unique index keeps one live row per route, commodity, mode and month, and a second index serves
 * lookups by period.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for AggregateFlow entity.
/// Monthly aggregate rail freight flows between regions by commodity/mode.
/// </summary>
public class AggregateFlowConfiguration : BaseEntityConfiguration<AggregateFlow>
{
    public override void Configure(EntityTypeBuilder<AggregateFlow> builder)
    {
        base.Configure(builder);

        builder.ToTable("AggregateFlows", "dbo");

        builder.Property(e => e.OriginRegionCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.DestinationRegionCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.CommodityCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.Mode)
            .IsRequired()
            .HasMaxLength(50);

        // Tonnage is kept to two decimal places, with up to 16 digits before the point.
        builder.Property(e => e.TotalTonnage)
            .HasPrecision(18, 2);

        builder.Property(e => e.IsSynthesized)
            .IsRequired();

        builder.Property(e => e.ProvenanceSource)
            .HasMaxLength(200);

        builder.Property(e => e.ProvenanceConfidence)
            .HasMaxLength(20);

        builder.Property(e => e.SourceCitationId);

        // OrganizationId is nullable for shared/global data (not tenant-isolated)
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Adding a flow whose six key values match a live row fails; once the older row is
        // soft-deleted, the same key can be inserted again.
        builder.HasIndex(e => new
        {
            e.OriginRegionCode,
            e.DestinationRegionCode,
            e.CommodityCode,
            e.Mode,
            e.Year,
            e.Month
        })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_AggregateFlows_Key");

        builder.HasIndex(e => new { e.Year, e.Month })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_AggregateFlows_Year_Month");
    }
}
