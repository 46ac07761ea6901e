/*
 * Reads and updates per-user reputation records in the tenant database, scoped to the current
 * user's organization. Lookups filter by user, organization and soft deletion.
 * GetOrCreateReputationAsync builds on that lookup and saves any new record at once.
 * RecordModerationActionAsync builds on GetOrCreateReputationAsync, so an action against a user
 * with no record saves twice: once to create the record, once for the action. The restriction and
 * tier queries treat a missing record as unrestricted and Neutral. The daily update query has no
 * organization filter of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Moderation;

/// <summary>
/// Service for managing player reputation scores and tier progression.
/// </summary>
public class ReputationService : IReputationService
{
    private readonly TenantDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ReputationService> _logger;

    public ReputationService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        ILogger<ReputationService> logger)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Gets reputation information for a user.
    /// </summary>
    public async Task<PlayerReputation?> GetReputationAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // An empty organization id means there is no organization context, so the method returns
        // null instead of querying, and callers see the same result as for an unknown user.
        if (organizationId == Guid.Empty)
        {
            return null;
        }

        // Rows with DeletedAt set are skipped, so a user whose record was soft-deleted is treated
        // as having no record.
        return await _dbContext.PlayerReputations
            .FirstOrDefaultAsync(
                r => r.UserId == userId && r.OrganizationId == organizationId && r.DeletedAt == null,
                cancellationToken);
    }

    /// <summary>
    /// Gets or creates reputation record for a user.
    /// </summary>
    public async Task<PlayerReputation> GetOrCreateReputationAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            // Unlike the lookup, creation cannot fall back to null, because a new record needs an
            // organization id, so a missing context is an error here.
            throw new InvalidOperationException("Organization context required");
        }

        var reputation = await GetReputationAsync(userId, cancellationToken);
        if (reputation is null)
        {
            reputation = PlayerReputation.Create(organizationId, userId);
            _dbContext.PlayerReputations.Add(reputation);
            // The new record is saved immediately rather than left for the caller's save, so later
            // lookups in other calls find it.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Created reputation record for user {UserId}", userId);
        }

        return reputation;
    }

    /// <summary>
    /// Records a moderation action against a user (content removed, etc.)
    /// </summary>
    public async Task RecordModerationActionAsync(Guid userId, string actionType, CancellationToken cancellationToken = default)
    {
        var reputation = await GetOrCreateReputationAsync(userId, cancellationToken);
        // The score and tier written to the log below are read after this call and its save, so
        // they show the values as updated by the entity.
        reputation.RecordModerationAction(actionType);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Recorded moderation action {ActionType} for user {UserId}. New score: {Score}, Tier: {Tier}",
            actionType, userId, reputation.ReputationScore, reputation.ReputationTier);
    }

    /// <summary>
    /// Checks if a user is restricted from uploading content.
    /// </summary>
    public async Task<bool> IsUserRestrictedAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var reputation = await GetReputationAsync(userId, cancellationToken);
        // A missing record, including one missing because there is no organization context, counts
        // as not restricted.
        return reputation?.IsRestricted ?? false;
    }

    /// <summary>
    /// Gets the reputation tier for a user.
    /// </summary>
    public async Task<ReputationTier> GetReputationTierAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var reputation = await GetReputationAsync(userId, cancellationToken);
        // Users with no record, or calls with no organization context, get Neutral.
        return reputation?.ReputationTier ?? ReputationTier.Neutral;
    }

    /// <summary>
    /// Processes daily reputation updates for all players.
    /// </summary>
    public async Task ProcessDailyReputationUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Increment days since last violation for all players with violations
        var reputations = await _dbContext.PlayerReputations
            .Where(r => r.DeletedAt == null && r.ReputationScore < 100)
            .ToListAsync(cancellationToken);

        // Only records scoring below 100 were loaded, so records at 100 or above are never
        // incremented.
        foreach (var reputation in reputations)
        {
            reputation.IncrementDaysSinceViolation();
        }

        // When no record matched, the save and the log entry are both skipped.
        if (reputations.Any())
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Processed daily reputation updates for {Count} users", reputations.Count);
        }
    }

    /// <summary>
    /// Gets all restricted users in the organization.
    /// </summary>
    public async Task<List<PlayerReputation>> GetRestrictedUsersAsync(int skip = 0, int take = 50, CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Lowest scores come first, and skip and take page the result: skip 50 with take 50
        // returns the 51st through 100th restricted users. There is no empty-organization check
        // here, unlike the lookups above.
        return await _dbContext.PlayerReputations
            .Where(r => r.OrganizationId == organizationId && r.IsRestricted && r.DeletedAt == null)
            .OrderBy(r => r.ReputationScore)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }
}
