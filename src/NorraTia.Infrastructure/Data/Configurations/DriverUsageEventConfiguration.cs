/*
 * Maps DriverUsageEvent to its own EF Core table. Every column is required, DriverId is a short
 * non-Unicode string, and both hash columns are fixed 32-byte binaries. Two composite indexes
 * serve lookups by tenant or by install.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class DriverUsageEventConfiguration : IEntityTypeConfiguration<DriverUsageEvent>
{
    public void Configure(EntityTypeBuilder<DriverUsageEvent> b)
    {
        b.ToTable("DriverUsageEvent");
        // The key is EventId alone, and the indexes below are not unique, so several events may
        // share a tenant, driver and PeriodStart.
        b.HasKey(x => x.EventId);

        b.Property(x => x.EventId).IsRequired();
        b.Property(x => x.TenantId).IsRequired();
        b.Property(x => x.InstallId).IsRequired();
        b.Property(x => x.DriverId).HasMaxLength(32).IsRequired().IsUnicode(false);
        b.Property(x => x.PeriodStart).IsRequired();
        b.Property(x => x.PeriodEnd).IsRequired();
        b.Property(x => x.MinutesConnected).IsRequired();
        b.Property(x => x.ConnectCount).IsRequired();
        b.Property(x => x.ErrorCount).IsRequired();
        b.Property(x => x.RecordHash).HasColumnType("binary(32)").IsRequired();
        b.Property(x => x.PrevHash).HasColumnType("binary(32)").IsRequired();
        b.Property(x => x.SourceBatchId).IsRequired();
        b.Property(x => x.RecordedAt).IsRequired();

        // PeriodStart comes last, so once tenant and driver are fixed, range queries over periods
        // can seek on this index.
        b.HasIndex(x => new { x.TenantId, x.DriverId, x.PeriodStart })
            .HasDatabaseName("IX_DUE_Tenant_Driver_PeriodStart");
        b.HasIndex(x => new { x.InstallId, x.DriverId, x.PeriodStart })
            .HasDatabaseName("IX_DUE_Install_Driver_PeriodStart");
    }
}
