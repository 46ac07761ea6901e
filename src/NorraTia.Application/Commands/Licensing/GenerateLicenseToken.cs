/*
 * Issues a time-limited desktop license token. When the client sends its own clock reading,
 * requests whose clock is too far from the server's are refused first. The handler then loads the
 * most recently created subscription in one of the listed statuses and has the grace period
 * service compute its effective state. Only when that state allows desktop access does it build
 * claims and have the token service produce the token. Every refusal comes back as a result with
 * Success false and a message rather than as an exception.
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

/// <summary>
/// On success Token and ExpiresAt are set; on failure only ErrorMessage is set, so callers must
/// check Success before reading the token.
/// </summary>
public sealed class LicenseTokenResult
{
    public bool Success { get; init; }
    public string? Token { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Issues a license token for the authenticated organization.
/// Token is valid for 30 days.
/// </summary>
public sealed class IssueLicenseTokenCommand : ICommand<LicenseTokenResult>
{
    /// <summary>
    /// Client's current UTC time at time of request.
    /// Used to detect clock skew between client and server.
    /// </summary>
    public DateTime? ClientTimestampUtc { get; init; }
}

public sealed class IssueLicenseTokenCommandHandler : ICommandHandler<IssueLicenseTokenCommand, LicenseTokenResult>
{
    /// <summary>
    /// Skew is measured as server time minus client time, so a positive value means the client is
    /// behind; for example server 12:00 and client 11:54 gives +6 minutes, which exceeds 5 and is
    /// refused.
    /// </summary>
    private const int MaxClockSkewBehindMinutes = 5;  // Accept clock being 5 min behind server
    /// <summary>
    /// A client ahead of the server gives a negative skew, so a client 25 hours ahead yields -25
    /// hours, which is below -24 and is refused.
    /// </summary>
    private const int MaxClockSkewAheadHours = 24;    // Accept clock being 24 hours ahead (timezone issues)
    private const int TokenValidityDays = 30;         // Standard 30-day token validity

    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionGracePeriodService _gracePeriodService;
    private readonly ILicenseTokenService _licenseTokenService;
    private readonly ILogger<IssueLicenseTokenCommandHandler> _logger;

    public IssueLicenseTokenCommandHandler(
        IApplicationDbContext context,
        ISubscriptionGracePeriodService gracePeriodService,
        ILicenseTokenService licenseTokenService,
        ILogger<IssueLicenseTokenCommandHandler> logger)
    {
        _context = context;
        _gracePeriodService = gracePeriodService;
        _licenseTokenService = licenseTokenService;
        _logger = logger;
    }

    public async Task<LicenseTokenResult> HandleAsync(
        IssueLicenseTokenCommand command,
        CancellationToken cancellationToken)
    {
        // Captured once so the skew check, the IssuedAtUtc claim and the 30-day expiry all use the
        // same instant.
        var now = DateTime.UtcNow;

        // Validate client clock if provided
        if (command.ClientTimestampUtc.HasValue)
        {
            var clientTimestamp = command.ClientTimestampUtc.Value;
            var skew = now - clientTimestamp;
            
            // Check if client clock is significantly behind or ahead of server
            if (skew.TotalMinutes > MaxClockSkewBehindMinutes)
            {
                _logger.LogWarning(
                    "License token rejected: client clock behind by {SkewMinutes:F1} minutes",
                    skew.TotalMinutes);
                return new LicenseTokenResult
                {
                    Success = false,
                    ErrorMessage = "Clock skew detected: client clock is behind server by more than 5 minutes. " +
                                   "Please synchronize your system clock."
                };
            }
            
            // Together with the check above this accepts any skew from 24 hours ahead up to 5
            // minutes behind, both bounds inclusive.
            if (skew.TotalHours < -MaxClockSkewAheadHours)
            {
                _logger.LogWarning(
                    "License token rejected: client clock ahead by {SkewHours:F1} hours",
                    -skew.TotalHours);
                return new LicenseTokenResult
                {
                    Success = false,
                    ErrorMessage = "Clock skew detected: client clock is more than 24 hours ahead of server. " +
                                   "Please synchronize your system clock."
                };
            }
            
            // Accepted skews are still logged, at debug level, in seconds.
            _logger.LogDebug(
                "Client clock skew: {SkewSeconds:F1} seconds",
                skew.TotalSeconds);
        }

        // Resolve effective subscription state.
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

        // The subscription may be null here when no row matched, and ComputeState receives it as
        // is.
        var effectiveState = _gracePeriodService.ComputeState(subscription);

        if (!effectiveState.DesktopAccessAllowed)
        {
            // An EffectiveStatus of "None" selects the no-subscription message; any other denied
            // state is reported as expired past its grace period.
            return new LicenseTokenResult
            {
                Success = false,
                ErrorMessage = effectiveState.EffectiveStatus == "None"
                    ? "No active subscription found. A paid subscription is required for the desktop application."
                    : "Subscription has expired and the grace period has ended. Please renew your subscription."
            };
        }

        var expiresAt = now.AddDays(TokenValidityDays); // Standard 30-day token validity
        var tier = effectiveState.Tier;

        // The null-forgiving operator relies on ComputeState never allowing desktop access for a
        // null subscription; if it did, this dereference would throw.
        var claims = new LicenseTokenClaims
        {
            OrganizationId = subscription!.OrganizationId,
            IsPaid = effectiveState.IsPaid,
            Tier = tier,
            ExpiresAtUtc = expiresAt,
            IssuedAtUtc = now
        };

        // The ExpiresAt returned to the caller is the same value placed in the claims, so client
        // and token agree on expiry.
        var token = await _licenseTokenService.GenerateTokenAsync(claims, cancellationToken);

        return new LicenseTokenResult
        {
            Success = true,
            Token = token,
            ExpiresAt = expiresAt
        };
    }
}
