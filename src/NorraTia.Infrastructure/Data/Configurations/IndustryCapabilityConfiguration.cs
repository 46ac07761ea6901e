using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for IndustryCapability.
///
/// This table maps industries to commodity traffic with volume capacity,
/// seasonal profile and load type.
///
/// Unique index: (EconomyIndustryId, CommodityCode, Direction, LoadType, OrganizationId)
/// among non-soft-deleted rows.
///
/// OrganizationId is nullable. Null rows are platform defaults; non-null rows are
/// scoped to an organization.
/// </summary>
public class IndustryCapabilityConfiguration : BaseEntityConfiguration<IndustryCapability>
{
    /// <summary>
    /// Same order as the other configurations: base mapping first, then table and columns.
    /// </summary>
    public override void Configure(EntityTypeBuilder<IndustryCapability> builder)
    {
        base.Configure(builder);

        builder.ToTable("IndustryCapabilities", "dbo");

        // Properties
        builder.Property(e => e.CommodityCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.Direction)
            .IsRequired()
            .HasMaxLength(50);

        // Precision 14, scale 2 keeps twelve integer digits and two decimals, so 1234.567 is
        // stored rounded to two decimals.
        builder.Property(e => e.MonthlyVolume)
            .HasPrecision(14, 2);

        builder.Property(e => e.VolumeUnit)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.LoadType)
            .IsRequired()
            .HasMaxLength(50);

        // Relationships
        builder.HasOne(e => e.Industry)
            .WithMany()
            .HasForeignKey(e => e.EconomyIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        // SetNull means deleting a profile leaves the capability in place with no seasonal
        // profile, so readers must allow a null SeasonalProfileId.
        builder.HasOne(e => e.SeasonalProfile)
            .WithMany()
            .HasForeignKey(e => e.SeasonalProfileId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // OrganizationId: optional relationship to Organization without a navigation.
        builder.HasOne<Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // PublicId - unique among non-soft-deleted rows (BaseEntity convention)
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // SQL Server unique indexes treat NULLs as equal, so among live rows only one platform
        // default (null OrganizationId) can exist per industry, commodity, direction and load
        // type.
        builder.HasIndex(e => new
        {
            e.EconomyIndustryId,
            e.CommodityCode,
            e.Direction,
            e.LoadType,
            e.OrganizationId
        })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Indexes for common queries.
        builder.HasIndex(e => e.SeasonalProfileId)
            .HasFilter("[DeletedAt] IS NULL");
        // Supports listing the capabilities that belong to one organization.
        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
