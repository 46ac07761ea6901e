/*
 * Records authentication events (login success and failure, lockout, password change, logout) as
 * LoginAudit rows in the tenant database, and mirrors each one as a structured log entry tagged
 * "AUDIT [...]". Each public method builds one row, saves it through SaveAuditAsync, and then
 * writes the log line. Every method except logout first resolves a location for the IP through
 * GetLocationFromIpAsync. All exceptions inside a public method are caught and logged, so callers
 * never receive an audit failure. The DbContext may carry other pending work in the same scope,
 * which is why SaveAuditAsync detaches a row that failed to save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for logging authentication audit events.
/// Provides comprehensive logging for security and compliance purposes.
/// </summary>
public class AuditService : IAuditService
{
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<AuditService> _logger;
    /// <summary>
    /// Optional. When it is null, GetLocationFromIpAsync returns null for every address and rows
    /// are saved without a location.
    /// </summary>
    private readonly IGeoLocationService? _geoLocationService;

    /// <summary>
    /// The null default lets the service be constructed without a geolocation dependency.
    /// </summary>
    public AuditService(TenantDbContext dbContext, ILogger<AuditService> logger, IGeoLocationService? geoLocationService = null)
    {
        _dbContext = dbContext;
        _logger = logger;
        _geoLocationService = geoLocationService;
    }

    /// <inheritdoc />
    public async Task LogLoginSuccessAsync(
        Guid userId,
        string email,
        string? ipAddress,
        string? userAgent,
        string? deviceInfo,
        Guid? sessionId,
        bool usedMfa,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Lookup failures come back as null rather than throwing, so a geolocation problem
            // never stops the row from being saved.
            var location = await GetLocationFromIpAsync(ipAddress, cancellationToken);
            
            // Explicit device info wins, otherwise ParseDeviceInfo derives a coarse label from the
            // user agent. Timestamp and CreatedAt read DateTime.UtcNow separately, so they can
            // differ slightly.
            var audit = new LoginAudit
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Email = email,
                Timestamp = DateTime.UtcNow,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                DeviceInfo = deviceInfo ?? ParseDeviceInfo(userAgent),
                Location = location,
                Success = true,
                FailureReason = null,
                SessionId = sessionId,
                TwoFactorUsed = usedMfa,
                CreatedAt = DateTime.UtcNow
            };

            // Saving happens before logging, so if the save throws, the success line is skipped
            // and only the catch block's error is written.
            await SaveAuditAsync(audit, cancellationToken);

            // A null IP appears as "unknown" in the log, while the stored column stays null.
            _logger.LogInformation(
                "AUDIT [authn_login_success] User {Email} logged in successfully from {IpAddress}",
                email, ipAddress ?? "unknown");
        }
        catch (Exception ex)
        {
            // Don't let audit logging fail the authentication
            _logger.LogError(ex, "Failed to log successful login audit for {Email}", email);
        }
    }

    /// <inheritdoc />
    public async Task LogLoginFailureAsync(
        Guid? userId,
        string email,
        string? ipAddress,
        string? userAgent,
        string? deviceInfo,
        string failureReason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await GetLocationFromIpAsync(ipAddress, cancellationToken);
            
            // A failure with no matched account is stored with UserId Guid.Empty rather than null.
            // It is never tied to a session, and 2FA is never marked as used.
            var audit = new LoginAudit
            {
                Id = Guid.NewGuid(),
                UserId = userId ?? Guid.Empty,
                Email = email,
                Timestamp = DateTime.UtcNow,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                DeviceInfo = deviceInfo ?? ParseDeviceInfo(userAgent),
                Location = location,
                Success = false,
                FailureReason = failureReason,
                SessionId = null,
                TwoFactorUsed = false,
                CreatedAt = DateTime.UtcNow
            };

            await SaveAuditAsync(audit, cancellationToken);

            // Failures log at Warning, which keeps them separable from successful logins at
            // Information.
            _logger.LogWarning(
                "AUDIT [authn_login_fail] Login failed for {Email} from {IpAddress}: {Reason}",
                email, ipAddress ?? "unknown", failureReason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log login failure audit for {Email}", email);
        }
    }

    /// <inheritdoc />
    public async Task LogAccountLockoutAsync(
        Guid userId,
        string email,
        string? ipAddress,
        string reason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await GetLocationFromIpAsync(ipAddress, cancellationToken);
            
            // No user agent or device is recorded. The reason is prefixed, so for example "5
            // failed attempts" is stored as "Account locked: 5 failed attempts", distinguishing
            // lockouts from ordinary failures in FailureReason.
            var audit = new LoginAudit
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Email = email,
                Timestamp = DateTime.UtcNow,
                IpAddress = ipAddress,
                UserAgent = null,
                DeviceInfo = null,
                Location = location,
                Success = false,
                FailureReason = $"Account locked: {reason}",
                SessionId = null,
                TwoFactorUsed = false,
                CreatedAt = DateTime.UtcNow
            };

            await SaveAuditAsync(audit, cancellationToken);

            _logger.LogWarning(
                "AUDIT [authn_login_lock] Account locked for {Email}: {Reason}",
                email, reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log account lockout audit for {Email}", email);
        }
    }

    /// <inheritdoc />
    public async Task LogPasswordChangeAsync(
        Guid userId,
        string email,
        string? ipAddress,
        bool success,
        string? failureReason = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await GetLocationFromIpAsync(ipAddress, cancellationToken);
            
            // FailureReason is set only when success is false. A null failureReason still produces
            // the text "Password change failed: " followed by nothing.
            var audit = new LoginAudit
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Email = email,
                Timestamp = DateTime.UtcNow,
                IpAddress = ipAddress,
                UserAgent = null,
                DeviceInfo = null,
                Location = location,
                Success = success,
                FailureReason = success ? null : $"Password change failed: {failureReason}",
                SessionId = null,
                TwoFactorUsed = false,
                CreatedAt = DateTime.UtcNow
            };

            await SaveAuditAsync(audit, cancellationToken);

            if (success)
            {
                _logger.LogInformation(
                    "AUDIT [authn_password_change] Password changed for {Email}",
                    email);
            }
            else
            {
                // Failed password changes log at Critical, a higher level than lockouts or login
                // failures (Warning).
                _logger.LogCritical(
                    "AUDIT [authn_password_change_fail] Password change failed for {Email}: {Reason}",
                    email, failureReason);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log password change audit for {Email}", email);
        }
    }

    /// <inheritdoc />
    public async Task LogLogoutAsync(
        Guid userId,
        string email,
        string? ipAddress,
        Guid? sessionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Logout skips geolocation, so Location is always null. Success is true and
            // FailureReason holds the marker "Logout", which is what distinguishes these rows from
            // successful logins.
            var audit = new LoginAudit
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Email = email,
                Timestamp = DateTime.UtcNow,
                IpAddress = ipAddress,
                UserAgent = null,
                DeviceInfo = null,
                Location = null,
                Success = true,
                FailureReason = "Logout",
                SessionId = sessionId,
                TwoFactorUsed = false,
                CreatedAt = DateTime.UtcNow
            };

            await SaveAuditAsync(audit, cancellationToken);

            // The log tag is session_expired:logout, not an authn_ tag like the other events.
            _logger.LogInformation(
                "AUDIT [session_expired:logout] User {Email} logged out",
                email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log logout audit for {Email}", email);
        }
    }

    /// <summary>
    /// Adds and saves one audit row. A row that fails to save is detached before the error is
    /// rethrown, so it is not flushed again by a later save on this scoped context.
    /// </summary>
    private async Task SaveAuditAsync(LoginAudit audit, CancellationToken cancellationToken)
    {
        try
        {
            await _dbContext.LoginAudits.AddAsync(audit, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            _dbContext.Entry(audit).State = EntityState.Detached;
            throw;
        }
    }

    /// <summary>
    /// Parses device information from user agent string.
    /// </summary>
    private static string? ParseDeviceInfo(string? userAgent)
    {
        // With neither explicit device info nor a user agent, DeviceInfo stays null.
        if (string.IsNullOrEmpty(userAgent))
            return null;

        // Simple device detection
        if (userAgent.Contains("Mobile", StringComparison.OrdinalIgnoreCase))
            return "Mobile Device";
        // Checks run in order and the first match wins, always case-insensitively. A user agent
        // containing both "Mobile" and "Linux" becomes "Mobile Device", and "Macintosh" matches
        // "Mac".
        if (userAgent.Contains("Tablet", StringComparison.OrdinalIgnoreCase))
            return "Tablet";
        if (userAgent.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            return "Windows PC";
        if (userAgent.Contains("Mac", StringComparison.OrdinalIgnoreCase))
            return "Mac";
        if (userAgent.Contains("Linux", StringComparison.OrdinalIgnoreCase))
            return "Linux";
        
        // Any non-empty user agent that matches none of the checks falls back to this label.
        return "Web Browser";
    }

    /// <summary>
    /// Gets location information from IP address using geolocation service.
    /// </summary>
    private async Task<string?> GetLocationFromIpAsync(string? ipAddress, CancellationToken cancellationToken)
    {
        // Without an address or a geolocation service, no lookup is attempted.
        if (string.IsNullOrEmpty(ipAddress) || _geoLocationService == null)
            return null;

        try
        {
            return await _geoLocationService.GetLocationAsync(ipAddress, cancellationToken);
        }
        catch (Exception ex)
        {
            // Failures log only at Debug and return null, so the audit row is saved without a
            // location.
            _logger.LogDebug(ex, "Failed to get geolocation for IP {IpAddress}", ipAddress);
            return null;
        }
    }
}
