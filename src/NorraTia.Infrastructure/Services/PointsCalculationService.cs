/*
 * Keeps a points record in the database for each user and organization pair. Awarding finds or
 * creates the UserPoints row for the pair, adds to it and saves. The two read methods look up the
 * same row and fall back to zero values when it is missing. Every query filters on both ids, so a
 * user has separate points in each organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

public class PointsCalculationService : IPointsCalculationService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<PointsCalculationService> _logger;

    public PointsCalculationService(
        IApplicationDbContext context,
        ILogger<PointsCalculationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Zero or negative points are logged as a warning and ignored rather than thrown, so callers
    /// get no signal that nothing was awarded. Any failure in lookup, creation or save is logged
    /// with the award details and then rethrown unchanged.
    /// </summary>
    public async Task AwardPointsAsync(Guid userId, Guid organizationId, int points, string reason, CancellationToken cancellationToken = default)
    {
        if (points <= 0)
        {
            _logger.LogWarning("Attempted to award non-positive points ({Points}) to user {UserId}. Reason: {Reason}",
                points, userId, reason);
            return;
        }

        try
        {
            var userPoints = await _context.UserPoints
                .FirstOrDefaultAsync(up => up.UserId == userId && up.OrganizationId == organizationId, cancellationToken);

            // On the first award for this pair, the new record is added to the context so the
            // single save below inserts it together with the added points.
            if (userPoints == null)
            {
                userPoints = UserPoints.Create(userId, organizationId);
                _context.UserPoints.Add(userPoints);
            }

            userPoints.AddPoints(points);
            await _context.SaveChangesAsync(cancellationToken);

            // TotalPoints is read after the save, so the logged total includes this award.
            _logger.LogInformation("Awarded {Points} points to user {UserId} in organization {OrganizationId}. Reason: {Reason}. New total: {TotalPoints}",
                points, userId, organizationId, reason, userPoints.TotalPoints);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to award {Points} points to user {UserId} in organization {OrganizationId}. Reason: {Reason}",
                points, userId, organizationId, reason);
            throw;
        }
    }

    public async Task<int> GetUserTotalPointsAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var userPoints = await _context.UserPoints
            .FirstOrDefaultAsync(up => up.UserId == userId && up.OrganizationId == organizationId, cancellationToken);

        // A missing record counts as zero, so callers cannot tell a user with no record from one
        // with zero points.
        return userPoints?.TotalPoints ?? 0;
    }

    public async Task<UserPointsDto> GetUserPointsBreakdownAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var userPoints = await _context.UserPoints
            .FirstOrDefaultAsync(up => up.UserId == userId && up.OrganizationId == organizationId, cancellationToken);

        // With no record, every counter is zero and each reset timestamp is the current UTC time,
        // so the result looks like a freshly reset record.
        if (userPoints == null)
        {
            return new UserPointsDto
            {
                UserId = userId,
                TotalPoints = 0,
                DailyPoints = 0,
                WeeklyPoints = 0,
                MonthlyPoints = 0,
                LastResetDaily = DateTime.UtcNow,
                LastResetWeekly = DateTime.UtcNow,
                LastResetMonthly = DateTime.UtcNow
            };
        }

        return new UserPointsDto
        {
            UserId = userPoints.UserId,
            TotalPoints = userPoints.TotalPoints,
            DailyPoints = userPoints.DailyPoints,
            WeeklyPoints = userPoints.WeeklyPoints,
            MonthlyPoints = userPoints.MonthlyPoints,
            LastResetDaily = userPoints.LastResetDaily,
            LastResetWeekly = userPoints.LastResetWeekly,
            LastResetMonthly = userPoints.LastResetMonthly
        };
    }
}
