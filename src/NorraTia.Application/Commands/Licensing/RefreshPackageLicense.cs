/*
 * Produces a signed license block for packages, refreshed on request. It uses the same
 * subscription lookup and grace-period check as token issuance. It then builds license data valid
 * for 30 days with a 5-day offline allowance and a fresh random 32-byte key, and has the crypto
 * service create the block. The JSON and signature are packed into one length-prefixed byte array.
 * Denied access returns a failure result with a message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Licensing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Licensing;

public sealed class RefreshPackageLicenseResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Holds the header of two 32-bit lengths, for the JSON and then the signature, followed by the
    /// JSON and then the signature itself.
    /// </summary>
    public byte[]? LicenseBlock { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class RefreshPackageLicenseCommand : ICommand<RefreshPackageLicenseResult>
{
}

public sealed class RefreshPackageLicenseCommandHandler : ICommandHandler<RefreshPackageLicenseCommand, RefreshPackageLicenseResult>
{
    /// <summary>
    /// Copied into every license as its MaxOfflineDays, alongside a 30-day validity window counted
    /// from issue time.
    /// </summary>
    private const int MaxOfflineDays = 5;
    private const int LicenseValidityDays = 30;

    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionGracePeriodService _gracePeriodService;
    private readonly IRspkgCryptoService _cryptoService;
    private readonly ILogger<RefreshPackageLicenseCommandHandler> _logger;

    public RefreshPackageLicenseCommandHandler(
        IApplicationDbContext context,
        ISubscriptionGracePeriodService gracePeriodService,
        IRspkgCryptoService cryptoService,
        ILogger<RefreshPackageLicenseCommandHandler> logger)
    {
        _context = context;
        _gracePeriodService = gracePeriodService;
        _cryptoService = cryptoService;
        _logger = logger;
    }

    public async Task<RefreshPackageLicenseResult> HandleAsync(
        RefreshPackageLicenseCommand command,
        CancellationToken cancellationToken)
    {
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.Status == SubscriptionStatus.Trialing
                     || s.Status == SubscriptionStatus.Active
                     || s.Status == SubscriptionStatus.PendingCancellation
                     || s.Status == SubscriptionStatus.PastDue
                     || s.Status == SubscriptionStatus.Unpaid
                     || s.Status == SubscriptionStatus.Cancelled
                     || s.Status == SubscriptionStatus.Grandfathered)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // As in token issuance, a null subscription is passed through, and a denied state ends the
        // request before any key material is created.
        var effectiveState = _gracePeriodService.ComputeState(subscription);

        if (!effectiveState.DesktopAccessAllowed)
        {
            return new RefreshPackageLicenseResult
            {
                Success = false,
                ErrorMessage = effectiveState.EffectiveStatus == "None"
                    ? "No active subscription found. A paid subscription is required."
                    : "Subscription has expired and the grace period has ended. Please renew your subscription."
            };
        }

        // Taken only after the access check, so IssuedAt and ExpiresAt share one instant and are
        // exactly 30 days apart.
        var now = DateTime.UtcNow;

        var licenseData = new RspkgLicenseData
        {
            OrganizationId = subscription!.OrganizationId,
            IsPaid = effectiveState.IsPaid,
            IssuedAt = now,
            ExpiresAt = now.AddDays(LicenseValidityDays),
            MaxOfflineDays = MaxOfflineDays
        };

        // Generate a fresh random AES key for this license
        var aesKey = new byte[32];
        // RandomNumberGenerator is the cryptographically strong source, and each call gets a new
        // key; the key goes to the crypto service and is not part of this result.
        System.Security.Cryptography.RandomNumberGenerator.Fill(aesKey);

        var licenseBlock = await _cryptoService.CreateLicenseBlockAsync(licenseData, aesKey, cancellationToken);

        // Serialize license block: [4-byte json length][4-byte sig length][json][sig]
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        // BinaryWriter writes each uint as four little-endian bytes, so a reader takes the first
        // eight bytes as the two lengths and uses them to split the rest.
        writer.Write((uint)licenseBlock.LicenseJson.Length);
        writer.Write((uint)licenseBlock.Signature.Length);
        writer.Write(licenseBlock.LicenseJson);
        writer.Write(licenseBlock.Signature);
        // Flushing before ToArray ensures everything written has reached the MemoryStream; the
        // array is taken while both are still in scope.
        writer.Flush();

        _logger.LogInformation("Refreshed package license for organization {OrganizationId}",
            subscription.OrganizationId);

        return new RefreshPackageLicenseResult
        {
            Success = true,
            LicenseBlock = ms.ToArray()
        };
    }
}
