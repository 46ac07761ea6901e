/*
 * Maps per-organization monthly usage rows, one per organization, year and month, holding
 * accumulated cost against a monthly cap. The period columns are indexed twice, once for
 * uniqueness and once newest-first for reads, and soft-deleted rows are hidden from queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public sealed class TenantWebbUsageConfiguration : BaseEntityConfiguration<TenantWebbUsage>
{
    public override void Configure(EntityTypeBuilder<TenantWebbUsage> builder)
    {
        base.Configure(builder);

        builder.ToTable("TenantWebbUsage", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.PeriodYear).IsRequired();
        builder.Property(e => e.PeriodMonth).IsRequired();

        // Precision 10 with scale 4 leaves six digits before the point, so the largest storable
        // amount is 999999.9999.
        builder.Property(e => e.CostUsdAccumulated).HasPrecision(10, 4);
        builder.Property(e => e.MonthlyCapUsd).HasPrecision(10, 4);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // Global uniqueness (no DeletedAt filter)
        builder.HasIndex(e => new { e.OrganizationId, e.PeriodYear, e.PeriodMonth })
            .IsUnique()
            .HasDatabaseName("UX_TenantWebbUsage_OrgPeriod");

        // Same columns as the unique index but with year and month descending, so an
        // organization's latest period comes first.
        builder.HasIndex(e => new { e.OrganizationId, e.PeriodYear, e.PeriodMonth })
            .IsDescending(false, true, true)
            .HasDatabaseName("IX_TenantWebbUsage_OrganizationId_Period");

        // Hidden rows still count toward the unique period index, so inserting a row for a
        // soft-deleted period is rejected while the old row exists.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
