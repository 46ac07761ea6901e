/*
 * Holds the entities for installs and vendor reporting. Install registers an installation's
 * 32-byte public key and its pairing method. VendorArtifact records one signed outbound file: it
 * can be marked as sent once, and it can be superseded by a reissued record. VendorReportProfile
 * holds per-vendor report settings, which artifacts point to by ProfileId. Each factory checks its
 * inputs against fixed lists and exact byte lengths, throws ArgumentException on the first failing
 * check, and stamps UTC times. After creation, only TouchSeen, MarkSent and Reissue change state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// First-class record for a registered installation. Holds only
/// the install's public key + pairing method.
/// </summary>
public sealed class Install
{
    public Guid InstallId { get; private set; }
    public Guid TenantId { get; private set; }
    public byte[] PublicKey { get; private set; } = null!; // 32 bytes Ed25519
    public string PairingMethod { get; private set; } = null!; // online | airgap
    public DateTime RegisteredAt { get; private set; }
    public DateTime? LastSeenAt { get; private set; }

    /// <summary>
    /// The string comparison used by Contains is ordinal and case-sensitive, so "Online" is
    /// rejected, and a null method also fails the check.
    /// </summary>
    static readonly IReadOnlyList<string> AllowedPairingMethods = new[] { "online", "airgap" };

    private Install() { }

    /// <summary>
    /// The key's length is checked before the pairing method, so a call with both arguments wrong
    /// reports the key.
    /// </summary>
    public static Install Register(Guid installId, Guid tenantId, byte[] publicKey, string pairingMethod)
    {
        if (publicKey == null || publicKey.Length != 32)
            throw new ArgumentException("publicKey must be exactly 32 bytes (Ed25519)", nameof(publicKey));
        if (!AllowedPairingMethods.Contains(pairingMethod))
            throw new ArgumentException($"pairingMethod must be one of: {string.Join(", ", AllowedPairingMethods)}", nameof(pairingMethod));
        // LastSeenAt stays null until the first TouchSeen.
        return new Install { InstallId = installId, TenantId = tenantId, PublicKey = publicKey, PairingMethod = pairingMethod, RegisteredAt = DateTime.UtcNow };
    }

    /// <summary>
    /// Each call overwrites the previous time. No history is kept.
    /// </summary>
    public void TouchSeen() => LastSeenAt = DateTime.UtcNow;
}

/// <summary>
/// Audit record of every outbound vendor file. Holds the
/// file's metadata, hash, signature and blob path.
/// </summary>
public sealed class VendorArtifact
{
    public Guid ArtifactId { get; private set; }
    public Guid ProfileId { get; private set; }
    public Guid TenantId { get; private set; }
    public string DriverId { get; private set; } = null!;
    public string ArtifactKind { get; private set; } = null!; // monthly | annual-trueup | reissue
    public string YearMonthOrYear { get; private set; } = null!;
    public byte[] Sha256 { get; private set; } = null!;
    public byte[] Signature { get; private set; } = null!; // Ed25519 (64 bytes)
    public string BlobPath { get; private set; } = null!;
    public DateTime GeneratedAt { get; private set; }
    public DateTime? SentAt { get; private set; }
    public Guid? SupersededBy { get; private set; }
    public string? ReissueReason { get; private set; }

    /// <summary>
    /// This list is public, unlike the list of pairing methods on Install.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedArtifactKinds = new[] { "monthly", "annual-trueup", "reissue" };

    private VendorArtifact() { }

    /// <summary>
    /// The checks run in this order: hash length, signature length, driver id, kind, period, blob
    /// path. Every call gets a fresh ArtifactId, and SentAt starts null.
    /// </summary>
    public static VendorArtifact Generate(
        Guid profileId, Guid tenantId, string driverId, string artifactKind,
        string yearMonthOrYear, byte[] sha256, byte[] signature, string blobPath)
    {
        if (sha256 == null || sha256.Length != 32)
            throw new ArgumentException("sha256 must be exactly 32 bytes", nameof(sha256));
        if (signature == null || signature.Length != 64)
            throw new ArgumentException("signature must be exactly 64 bytes", nameof(signature));
        if (string.IsNullOrWhiteSpace(driverId)) throw new ArgumentException("driverId is required", nameof(driverId));
        if (!AllowedArtifactKinds.Contains(artifactKind))
            throw new ArgumentException($"artifactKind must be one of: {string.Join(", ", AllowedArtifactKinds)}", nameof(artifactKind));
        if (string.IsNullOrWhiteSpace(yearMonthOrYear)) throw new ArgumentException("yearMonthOrYear is required", nameof(yearMonthOrYear));
        if (string.IsNullOrWhiteSpace(blobPath)) throw new ArgumentException("blobPath is required", nameof(blobPath));
        return new VendorArtifact
        {
            ArtifactId = Guid.NewGuid(),
            ProfileId = profileId, TenantId = tenantId,
            DriverId = driverId, ArtifactKind = artifactKind, YearMonthOrYear = yearMonthOrYear,
            Sha256 = sha256, Signature = signature, BlobPath = blobPath,
            GeneratedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// An artifact can be marked as sent only once. A second call throws.
    /// </summary>
    public void MarkSent()
    {
        if (SentAt.HasValue) throw new InvalidOperationException("Already marked sent");
        SentAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Creates a new record that supersedes this one.
    /// </summary>
    public VendorArtifact Reissue(Guid newProfileId, byte[] sha256, byte[] signature, string blobPath, string reason)
    {
        // The reason is checked before anything is built. The new record copies this record's
        // tenant, driver and period, always has the kind "reissue", and goes through the same
        // checks in Generate.
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("reason is required", nameof(reason));
        var reissued = Generate(newProfileId, TenantId, DriverId, "reissue", YearMonthOrYear, sha256, signature, blobPath);
        // SupersededBy is set only after Generate succeeds, so a failed check leaves this record
        // unchanged. Reissuing again points SupersededBy at the newest record.
        SupersededBy = reissued.ArtifactId;
        // The reason is stored on the new record, not on the one it replaces.
        reissued.ReissueReason = reason;
        return reissued;
    }
}

/// <summary>
/// Per-vendor report shaping.
/// </summary>
public sealed class VendorReportProfile
{
    public Guid ProfileId { get; private set; }
    public string VendorName { get; private set; } = null!;
    public string DriverId { get; private set; } = null!;
    public string DisclosureLevel { get; private set; } = null!;
    public string SigningKeyId { get; private set; } = null!;
    public string Format { get; private set; } = null!;
    public string CoverLetterTemplate { get; private set; } = null!;

    public static readonly IReadOnlyList<string> AllowedDisclosureLevels =
        new[] { "tenant-count-only", "anonymized-volume", "plan-price-and-royalty", "named-detail" };

    public static readonly IReadOnlyList<string> AllowedFormats = new[] { "csv", "pdf", "both" };

    private VendorReportProfile() { }

    /// <summary>
    /// The text fields must not be blank, and the disclosure level and format must match their
    /// lists exactly. The cover letter template only has to be non-null.
    /// </summary>
    public static VendorReportProfile Create(
        Guid profileId, string vendorName, string driverId, string disclosureLevel,
        string signingKeyId, string format, string coverLetterTemplate)
    {
        if (string.IsNullOrWhiteSpace(vendorName)) throw new ArgumentException("vendorName is required", nameof(vendorName));
        if (string.IsNullOrWhiteSpace(driverId)) throw new ArgumentException("driverId is required", nameof(driverId));
        if (!AllowedDisclosureLevels.Contains(disclosureLevel))
            throw new ArgumentException($"disclosureLevel must be one of: {string.Join(", ", AllowedDisclosureLevels)}", nameof(disclosureLevel));
        if (string.IsNullOrWhiteSpace(signingKeyId)) throw new ArgumentException("signingKeyId is required", nameof(signingKeyId));
        if (!AllowedFormats.Contains(format))
            throw new ArgumentException($"format must be one of: {string.Join(", ", AllowedFormats)}", nameof(format));
        // This throws ArgumentNullException rather than ArgumentException, and an empty template
        // passes.
        ArgumentNullException.ThrowIfNull(coverLetterTemplate);
        return new VendorReportProfile
        {
            ProfileId = profileId, VendorName = vendorName, DriverId = driverId, DisclosureLevel = disclosureLevel,
            SigningKeyId = signingKeyId, Format = format, CoverLetterTemplate = coverLetterTemplate
        };
    }
}
