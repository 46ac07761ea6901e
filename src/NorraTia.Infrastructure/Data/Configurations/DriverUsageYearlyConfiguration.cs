/*
 * Maps DriverUsageYearly to a table whose composite key allows one row per tenant, driver and
 * year. Every column is required, and no further index is declared.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class DriverUsageYearlyConfiguration : IEntityTypeConfiguration<DriverUsageYearly>
{
    public void Configure(EntityTypeBuilder<DriverUsageYearly> b)
    {
        b.ToTable("DriverUsageYearly");
        b.HasKey(x => new { x.TenantId, x.DriverId, x.Year });

        b.Property(x => x.TenantId).IsRequired();
        // Non-Unicode with a 32-character limit, the same as DriverId in the event and monthly
        // tables, so one value fits all three.
        b.Property(x => x.DriverId).HasMaxLength(32).IsRequired().IsUnicode(false);
        b.Property(x => x.Year).IsRequired();
        b.Property(x => x.TotalMonthsConfiguredOrUsed).IsRequired();
        b.Property(x => x.TotalMessages).IsRequired();
        b.Property(x => x.TotalMinutes).IsRequired();
        b.Property(x => x.AnnualRoyaltyBasisCents).IsRequired();
        b.Property(x => x.CreatedAt).IsRequired();
    }
}
