/*
 * Builds the record of one received telemetry upload: its source, the number of configuration and
 * usage events it declares, the span of periods it covers, the install's 64-byte signature and
 * whether verification passed. Create takes the verification result as a plain flag rather than
 * checking the signature, and stamps ReceivedAt with the current UTC time. BatchId is supplied by
 * the caller rather than generated, so it can be known before the events that carry it as
 * SourceBatchId are created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// The transport unit of telemetry. Every uploaded bundle (online direct POST
/// or air-gap blob upload) creates exactly one row, whether verification
/// succeeded or failed. Failed batches are retained for forensic analysis.
/// </summary>
public sealed class DriverUsageBatch
{
    public Guid BatchId { get; private set; }
    public Guid TenantId { get; private set; }
    public Guid InstallId { get; private set; }
    public string Source { get; private set; } = null!;             // online | airgap-blob
    public DateTime ReceivedAt { get; private set; }
    public int ConfigEventCount { get; private set; }
    public int UsageEventCount { get; private set; }
    public DateTime FirstPeriodStart { get; private set; }
    public DateTime LastPeriodEnd { get; private set; }
    public byte[] InstallSignature { get; private set; } = null!;   // 64 bytes (Ed25519)
    public bool Verified { get; private set; }

    public static readonly IReadOnlyList<string> AllowedSources = new[] { "online", "airgap-blob" };

    private DriverUsageBatch() { }

    public static DriverUsageBatch Create(
        Guid batchId,
        Guid tenantId,
        Guid installId,
        string source,
        int configEventCount,
        int usageEventCount,
        DateTime firstPeriodStart,
        DateTime lastPeriodEnd,
        byte[] installSignature,
        bool verified)
    {
        if (!AllowedSources.Contains(source))
            throw new ArgumentException($"Source must be one of: {string.Join(", ", AllowedSources)}", nameof(source));
        // Zero counts are allowed, so a batch that declares no events is still recorded.
        if (configEventCount < 0)  throw new ArgumentOutOfRangeException(nameof(configEventCount), "Must be >= 0");
        if (usageEventCount < 0)   throw new ArgumentOutOfRangeException(nameof(usageEventCount), "Must be >= 0");
        // Only the length is checked here. An unverified batch still needs a 64-byte signature
        // array, or Create throws.
        if (installSignature == null || installSignature.Length != 64)
            throw new ArgumentException("installSignature must be exactly 64 bytes (Ed25519 signature)", nameof(installSignature));

        return new DriverUsageBatch
        {
            BatchId = batchId,
            TenantId = tenantId,
            InstallId = installId,
            Source = source,
            ReceivedAt = DateTime.UtcNow,
            ConfigEventCount = configEventCount,
            UsageEventCount = usageEventCount,
            FirstPeriodStart = firstPeriodStart,
            LastPeriodEnd = lastPeriodEnd,
            InstallSignature = installSignature,
            Verified = verified,
        };
    }
}
