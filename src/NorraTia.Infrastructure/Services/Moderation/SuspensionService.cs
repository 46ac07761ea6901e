/*
 * Records, queries and changes user suspensions stored through TenantDbContext, logging each
 * change it saves. New suspensions take their organization from the current user context. Every
 * lookup of current suspensions filters on IsActive and DeletedAt == null without comparing
 * ExpiresAt to the clock, so a row past its expiry still counts as active until
 * ProcessExpiredSuspensionsAsync marks it expired. Ending, extending, expiring and login counting
 * all load the entity, change it in memory, then call SaveChangesAsync.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Moderation;

/// <summary>
/// User suspension service implementation for enforcing account suspensions.
/// </summary>
public class SuspensionService : ISuspensionService
{
    /// <summary>
    /// The methods rely on entities loaded through this context being tracked, since they change
    /// them and save without re-attaching.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    /// <summary>
    /// Used only to supply the organization for new suspensions; the queries below do not filter by
    /// organization themselves.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SuspensionService> _logger;

    public SuspensionService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        ILogger<SuspensionService> logger)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Creates a new user suspension.
    /// </summary>
    public async Task<UserSuspension> CreateSuspensionAsync(
        Guid userId,
        Guid moderationActionId,
        string suspensionType,
        string scope,
        string reason,
        string? publicReason,
        int? durationHours = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Guid.Empty means there is no organization context, so creation stops before anything is
        // built or saved.
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("Organization context required");
        }

        // A null or unrecognised string silently falls back to Manual and Full rather than
        // failing; this TryParse overload is case-sensitive and also accepts numeric strings.
        var suspensionTypeEnum = Enum.TryParse<SuspensionType>(suspensionType, out var stype) ? stype : SuspensionType.Manual;
        var scopeEnum = Enum.TryParse<SuspensionScope>(scope, out var s) ? s : SuspensionScope.Full;
        // With durationHours 24 at 10:00 UTC, the expiry is 10:00 UTC the next day; null gives no
        // expiry, and zero or negative hours give an expiry already due for the next expiry pass.
        var expiresAt = durationHours.HasValue ? (DateTime?)DateTime.UtcNow.AddHours(durationHours.Value) : null;

        var suspension = UserSuspension.Create(
            organizationId,
            userId,
            moderationActionId,
            suspensionTypeEnum,
            scopeEnum,
            reason,
            publicReason,
            expiresAt);

        // The entity is saved before logging, so the log line only appears for a persisted
        // suspension.
        _dbContext.UserSuspensions.Add(suspension);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Suspension created for user {UserId}: Type={Type}, Scope={Scope}, ExpiresAt={ExpiresAt}",
            userId, suspensionTypeEnum, scopeEnum, expiresAt);

        return suspension;
    }

    /// <summary>
    /// Gets active suspension for a user.
    /// </summary>
    public async Task<UserSuspension?> GetActiveSuspensionAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // When a user has several active suspensions, the one with the latest StartedAt is
        // returned.
        return await _dbContext.UserSuspensions
            .Where(s => s.UserId == userId && s.IsActive && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Checks if user has an active suspension that applies to the given scope.
    /// </summary>
    public async Task<bool> HasActiveSuspensionAsync(
        Guid userId,
        string? scope = null,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.UserSuspensions
            .Where(s => s.UserId == userId && s.IsActive && s.DeletedAt == null);

        // A null, empty or unparsable scope applies no scope filter, so any active suspension
        // counts; with a parsed scope, a Full suspension matches as well as an exact one.
        if (!string.IsNullOrEmpty(scope) && Enum.TryParse<SuspensionScope>(scope, out var parsedScope))
        {
            query = query.Where(s => s.Scope == parsedScope || s.Scope == SuspensionScope.Full);
        }

        return await query.AnyAsync(cancellationToken);
    }

    /// <summary>
    /// Gets all active suspensions.
    /// </summary>
    public async Task<List<UserSuspension>> GetActiveSuspensionsAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.UserSuspensions
            .Where(s => s.IsActive && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Ends a suspension (admin override).
    /// </summary>
    public async Task EndSuspensionAsync(
        Guid suspensionId,
        Guid endedBy,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // This lookup ignores IsActive and DeletedAt, so an already ended or deleted suspension
        // reaches End, which decides what happens then.
        var suspension = await _dbContext.UserSuspensions
            .FirstOrDefaultAsync(s => s.Id == suspensionId, cancellationToken);

        if (suspension == null)
        {
            throw new InvalidOperationException($"Suspension {suspensionId} not found");
        }

        suspension.End(reason, endedBy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Suspension {SuspensionId} ended by {EndedBy}: {Reason}",
            suspensionId, endedBy, reason);
    }

    /// <summary>
    /// Extends a suspension.
    /// </summary>
    public async Task ExtendSuspensionAsync(
        Guid suspensionId,
        int additionalHours,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var suspension = await _dbContext.UserSuspensions
            .FirstOrDefaultAsync(s => s.Id == suspensionId, cancellationToken);

        if (suspension == null)
        {
            throw new InvalidOperationException($"Suspension {suspensionId} not found");
        }

        // A permanent suspension is rejected before any expiry arithmetic is attempted.
        if (suspension.IsPermanent)
        {
            throw new InvalidOperationException("Cannot extend a permanent suspension");
        }

        // Extension counts from the stored expiry, or from now if there is none: an expiry of
        // 12:00 plus 6 hours becomes 18:00, and an expiry already in the past extends from that
        // past time.
        var currentExpiry = suspension.ExpiresAt ?? DateTime.UtcNow;
        var newExpiry = currentExpiry.AddHours(additionalHours);

        // Update via reflection since ExpiresAt has private setter
        var expiresAtProperty = typeof(UserSuspension).GetProperty("ExpiresAt");
        // The property is found by name and written only if it exists and CanWrite is true;
        // otherwise ExpiresAt keeps its old value.
        if (expiresAtProperty != null && expiresAtProperty.CanWrite)
        {
            expiresAtProperty.SetValue(suspension, newExpiry);
        }
        
        suspension.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Suspension {SuspensionId} extended by {Hours} hours: {Reason}",
            suspensionId, additionalHours, reason);
    }

    /// <summary>
    /// Processes expired suspensions.
    /// </summary>
    public async Task ProcessExpiredSuspensionsAsync(CancellationToken cancellationToken = default)
    {
        // All matching rows are loaded in full and expired one at a time in memory before a single
        // save.
        var expiredSuspensions = await _dbContext.UserSuspensions
            .Where(s => s.IsActive && s.ExpiresAt.HasValue && s.ExpiresAt.Value <= DateTime.UtcNow && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        foreach (var suspension in expiredSuspensions)
        {
            suspension.Expire();
            _logger.LogInformation(
                "Suspension {SuspensionId} expired for user {UserId}",
                suspension.Id, suspension.UserId);
        }

        // Saving only when rows changed avoids a database round trip on an empty pass.
        if (expiredSuspensions.Any())
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Processed {Count} expired suspensions", expiredSuspensions.Count);
        }
    }

    /// <summary>
    /// Gets suspension statistics by type.
    /// </summary>
    public async Task<Dictionary<string, int>> GetSuspensionCountsByTypeAsync(
        CancellationToken cancellationToken = default)
    {
        // Counts are grouped by suspension type among active, non-deleted rows; a type with no
        // such rows is absent from the result rather than present with zero.
        var counts = await _dbContext.UserSuspensions
            .Where(s => s.IsActive && s.DeletedAt == null)
            .GroupBy(s => s.SuspensionType)
            .Select(g => new { Type = g.Key.ToString(), Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Keys come from distinct group keys, so ToDictionary meets no duplicates.
        return counts.ToDictionary(x => x.Type, x => x.Count);
    }

    /// <summary>
    /// Records a login attempt for a suspended user (for analytics).
    /// </summary>
    public async Task RecordLoginAttemptAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Reusing GetActiveSuspensionAsync ties the attempt to the newest active suspension; with
        // none, nothing is saved or logged.
        var suspension = await GetActiveSuspensionAsync(userId, cancellationToken);
        if (suspension != null)
        {
            suspension.RecordLoginAttempt();
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogWarning(
                "Login attempt recorded for suspended user {UserId}. Total attempts since suspension: {Count}",
                userId, suspension.LoginAttemptsSinceSuspension);
        }
    }
}
