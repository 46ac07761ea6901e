/*
 * Builds an encrypted .rspkg package for the current tenant. It first requires an active
 * subscription that is not on the Free tier. Every registered contributor then writes into one
 * in-memory zip in ascending Order, followed by a watermark entry. The zip bytes are encrypted, a
 * licence block is created around the AES key, and a checksum is taken over the encrypted payload.
 * The binary writer joins these with an optional Rules section that is built separately and stays
 * unencrypted.
 */
using System.IO.Compression;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class RspkgExportService
{
    private readonly IEnumerable<IRspkgContentContributor> _contributors;
    private readonly IRspkgCryptoService _cryptoService;
    private readonly IRspkgBinaryWriter _binaryWriter;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;

    public RspkgExportService(
        IEnumerable<IRspkgContentContributor> contributors,
        IRspkgCryptoService cryptoService,
        IRspkgBinaryWriter binaryWriter,
        ISubscriptionService subscriptionService,
        ITenantService tenantService,
        ICurrentUserService currentUserService)
    {
        _contributors = contributors;
        _cryptoService = cryptoService;
        _binaryWriter = binaryWriter;
        _subscriptionService = subscriptionService;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
    }

    public async Task<byte[]> ExportAsync(Guid layoutId, CancellationToken ct)
    {
        // Throws when no tenant is resolved, before any subscription lookup.
        var orgId = _tenantService.CurrentTenantId
                    ?? throw new UnauthorizedAccessException("No tenant context");

        var subscription = await _subscriptionService.GetActiveSubscriptionAsync(orgId, ct);
        // A missing subscription and the Free tier are both rejected; any other tier passes.
        if (subscription is null || subscription.Plan.Tier == SubscriptionTier.Free)
            throw new InvalidOperationException(
                "A paid-tier subscription is required to export .rspkg packages.");

        byte[] archiveBytes;
        using (var archiveStream = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes the zip central directory, so ToArray must come after this block.
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                // OrderBy is stable, so contributors with equal Order keep their registration
                // order.
                foreach (var contributor in _contributors.OrderBy(c => c.Order))
                    await contributor.ContributeAsync(archive, layoutId, orgId, ct);

                // The watermark is added after all contributors.
                var watermarkEntry = archive.CreateEntry("watermark.json");
                await using var ws = watermarkEntry.Open();
                await JsonSerializer.SerializeAsync(ws,
                    new { orgId, exportedBy = _currentUserService.UserId, exportedAt = DateTime.UtcNow }, cancellationToken: ct);
            }

            archiveBytes = archiveStream.ToArray();
        }

        // The Rules section travels unencrypted beside the encrypted project payload.
        var rulesSection = await BuildRulesSectionAsync(layoutId, orgId, ct);

        var encryptionResult = _cryptoService.EncryptPayload(archiveBytes);

        // IsPaid can be fixed to true because the Free tier was rejected above.
        var licenseData = new RspkgLicenseData
        {
            OrganizationId = orgId,
            IsPaid = true,
            IssuedAt = DateTime.UtcNow,
            ExpiresAt = subscription.CurrentPeriodEnd,
            MaxOfflineDays = 30
        };

        var license = await _cryptoService.CreateLicenseBlockAsync(licenseData, encryptionResult.AesKey, ct);

        // The checksum covers the encrypted bytes, not the plaintext zip.
        var checksum = _cryptoService.ComputeContentChecksum(encryptionResult.EncryptedPayload);

        return _binaryWriter.WritePackage(
            organizationId: orgId,
            contentChecksum: checksum,
            licenseJson: license.LicenseJson,
            licenseSignature: license.Signature,
            nonce: encryptionResult.Nonce,
            tag: encryptionResult.Tag,
            encryptedPayload: encryptionResult.EncryptedPayload,
            rulesSection: rulesSection);
    }

    private async Task<byte[]?> BuildRulesSectionAsync(Guid layoutId, Guid orgId, CancellationToken ct)
    {
        // Rules are packaged only when a RulebookContentContributor is registered; the same
        // instance also ran in the archive loop.
        var rulebook = _contributors.OfType<RulebookContentContributor>().FirstOrDefault();
        if (rulebook is null)
            return null;

        var bundle = await rulebook.BuildBundleAsync(layoutId, orgId, ct);
        var section = RspkgRulesetProjection.FromBundle(bundle);
        // A rulebook with no active rules yields null, so the writer receives no Rules section.
        if (section.Rules.Count == 0)
            return null;

        return RspkgRulesSectionCodec.Encode(section);
    }
}
