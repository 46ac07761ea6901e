/*
 * Builds an aggregated usage record for one driver over one period. It holds minutes connected,
 * connection and error counts, a 32-byte record hash, a 32-byte previous hash and the id of the
 * delivering batch. Create checks that the period runs forward, that every count is non-negative
 * and that connected minutes fit inside the period. It then generates EventId and stamps
 * RecordedAt with UTC now.
 */
using System;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// One row per (driver, 1-hour period). Aggregated.
///
/// Spec: per-driver-month rollups happen in driver_usage_monthly via the
/// recompute_month stored function. Individual events are retained for
/// audit; per-message details go into the child driver_message_counter rows.
/// </summary>
public sealed class DriverUsageEvent
{
    public Guid EventId { get; private set; }
    public Guid TenantId { get; private set; }
    public Guid InstallId { get; private set; }
    public string DriverId { get; private set; } = null!;
    public DateTime PeriodStart { get; private set; }
    public DateTime PeriodEnd { get; private set; }
    public int MinutesConnected { get; private set; }
    public int ConnectCount { get; private set; }
    public int ErrorCount { get; private set; }
    public byte[] RecordHash { get; private set; } = null!;
    public byte[] PrevHash { get; private set; } = null!;
    public Guid SourceBatchId { get; private set; }
    public DateTime RecordedAt { get; private set; }

    private DriverUsageEvent() { }

    public static DriverUsageEvent Create(
        Guid tenantId,
        Guid installId,
        string driverId,
        DateTime periodStart,
        DateTime periodEnd,
        int minutesConnected,
        int connectCount,
        int errorCount,
        byte[] recordHash,
        byte[] prevHash,
        Guid sourceBatchId)
    {
        if (string.IsNullOrWhiteSpace(driverId))
            throw new ArgumentException("driverId is required", nameof(driverId));
        // Equal start and end times are rejected too, so every event covers a period of positive
        // length.
        if (periodEnd <= periodStart)
            throw new ArgumentException("periodEnd must be after periodStart", nameof(periodEnd));
        // These counts only have a lower bound. ConnectCount and ErrorCount are not compared with
        // each other or with the period.
        if (minutesConnected < 0) throw new ArgumentOutOfRangeException(nameof(minutesConnected), "minutesConnected must be >= 0");
        if (connectCount < 0)     throw new ArgumentOutOfRangeException(nameof(connectCount), "connectCount must be >= 0");
        if (errorCount < 0)       throw new ArgumentOutOfRangeException(nameof(errorCount), "errorCount must be >= 0");
        // The bound is the period length in minutes plus one. A 10:00 to 11:00 period gives 60, so
        // it accepts up to 61 minutes and rejects 62. The comparison is done in double, so periods
        // with fractional minutes are handled as well.
        if (minutesConnected > (periodEnd - periodStart).TotalMinutes + 1)
            throw new ArgumentOutOfRangeException(nameof(minutesConnected),
                "minutesConnected cannot exceed the length of the period interval");
        if (recordHash == null || recordHash.Length != 32)
            throw new ArgumentException("recordHash must be exactly 32 bytes", nameof(recordHash));
        if (prevHash == null || prevHash.Length != 32)
            throw new ArgumentException("prevHash must be exactly 32 bytes", nameof(prevHash));

        return new DriverUsageEvent
        {
            EventId = Guid.NewGuid(),
            TenantId = tenantId,
            InstallId = installId,
            DriverId = driverId,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            MinutesConnected = minutesConnected,
            ConnectCount = connectCount,
            ErrorCount = errorCount,
            RecordHash = recordHash,
            PrevHash = prevHash,
            SourceBatchId = sourceBatchId,
            RecordedAt = DateTime.UtcNow,
        };
    }
}
