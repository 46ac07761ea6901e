/*
 * Maps DriverUsageMonthly to a table keyed by tenant, driver and month, so each tenant holds at
 * most one row per driver per month. Every column is required, and a secondary index covers
 * lookups by driver and month across tenants.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class DriverUsageMonthlyConfiguration : IEntityTypeConfiguration<DriverUsageMonthly>
{
    public void Configure(EntityTypeBuilder<DriverUsageMonthly> b)
    {
        b.ToTable("DriverUsageMonthly");
        b.HasKey(x => new { x.TenantId, x.DriverId, x.YearMonth });

        b.Property(x => x.DriverId).HasMaxLength(32).IsRequired().IsUnicode(false);
        b.Property(x => x.YearMonth).HasMaxLength(7).IsRequired().IsUnicode(false);
        b.Property(x => x.TenantId).IsRequired();
        b.Property(x => x.WasConfigured).IsRequired();
        b.Property(x => x.WasUsed).IsRequired();
        b.Property(x => x.TotalMessages).IsRequired();
        b.Property(x => x.TotalMinutes).IsRequired();
        b.Property(x => x.TenantPlanPriceCents).IsRequired();
        b.Property(x => x.RoyaltyBasisCents).IsRequired();
        b.Property(x => x.LastRecomputedAt).IsRequired();

        // The primary key leads with TenantId, so a query by driver and month alone cannot seek on
        // it; this index serves such queries.
        b.HasIndex(x => new { x.DriverId, x.YearMonth })
            .HasDatabaseName("IX_DriverUsageMonthly_Driver_Month");
    }
}
