/*
 * Builds rows that record a driver being configured or unconfigured on one tenant install. Each
 * row carries a 32-byte record hash, a 32-byte previous hash and the id of the upload batch that
 * delivered it. The constructor is private, so Create is the only public way to make an instance
 * and the place where every rule is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// One row per driver-config transition (configured / unconfigured).
///
/// Telemetry spec §5.2 — aggregated fact tables in a multi-tenant Postgres schema.
/// Tenant isolation enforced by composite PK (tenant_id, ...) and Row-Level Security
/// policies installed in the migration.
/// </summary>
public sealed class DriverConfigurationEvent
{
    /// <summary>
    /// Create generates EventId rather than taking it from the caller, so the caller learns the id
    /// only from the returned object.
    /// </summary>
    public Guid EventId { get; private set; }
    public Guid TenantId { get; private set; }
    public Guid InstallId { get; private set; }
    public string DriverId { get; private set; } = null!;
    public string EventKind { get; private set; } = null!;          // configured | unconfigured
    public DateTime EffectiveAt { get; private set; }
    /// <summary>
    /// RecordedAt is the UTC time at construction. EffectiveAt is the time of the transition, which
    /// the caller supplies.
    /// </summary>
    public DateTime RecordedAt { get; private set; }
    public byte[] RecordHash { get; private set; } = null!;          // 32 bytes SHA-256
    public byte[] PrevHash { get; private set; } = null!;            // 32 bytes SHA-256 (or all-zero)
    public Guid SourceBatchId { get; private set; }

    /// <summary>
    /// Matching uses ordinary string equality, so "Configured" or a null kind fails validation.
    /// Adding a kind here widens what Create accepts.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedEventKinds = new[] { "configured", "unconfigured" };

    private DriverConfigurationEvent() { }   // Dapper / EF Core

    public static DriverConfigurationEvent Create(
        Guid tenantId,
        Guid installId,
        string driverId,
        string eventKind,
        DateTime effectiveAt,
        byte[] recordHash,
        byte[] prevHash,
        Guid sourceBatchId)
    {
        if (string.IsNullOrWhiteSpace(driverId))
            throw new ArgumentException("driverId is required", nameof(driverId));
        if (!AllowedEventKinds.Contains(eventKind))
            throw new ArgumentException($"eventKind must be one of: {string.Join(", ", AllowedEventKinds)}", nameof(eventKind));
        // Both hashes must be non-null and exactly 32 bytes long. Their contents are not
        // inspected, so linking each row to its predecessor is up to the caller.
        if (recordHash == null || recordHash.Length != 32)
            throw new ArgumentException("recordHash must be exactly 32 bytes", nameof(recordHash));
        if (prevHash == null || prevHash.Length != 32)
            throw new ArgumentException("prevHash must be exactly 32 bytes", nameof(prevHash));

        return new DriverConfigurationEvent
        {
            EventId = Guid.NewGuid(),
            TenantId = tenantId,
            InstallId = installId,
            DriverId = driverId,
            EventKind = eventKind,
            EffectiveAt = effectiveAt,
            RecordedAt = DateTime.UtcNow,
            RecordHash = recordHash,
            PrevHash = prevHash,
            SourceBatchId = sourceBatchId,
        };
    }
}
