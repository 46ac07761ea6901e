/*
 * Builds a ranked leaderboard of operator profiles together with their certification stats. The
 * handler sorts profiles that have no DeletedAt by a key chosen from query.LeaderboardType, keeps
 * the first query.Limit, and loads them with their users. It then fetches active certification
 * stats for just those users in one grouped query and joins them in memory through a dictionary
 * keyed by user id. Ranks run from 1 in the sorted order.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsGaming;

public class GetOperatorLeaderboardQueryHandler : IQueryHandler<GetOperatorLeaderboardQuery, List<OperatorLeaderboardEntryDto>>
{
    private readonly IApplicationDbContext _context;

    public GetOperatorLeaderboardQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<OperatorLeaderboardEntryDto>> HandleAsync(GetOperatorLeaderboardQuery query, CancellationToken cancellationToken = default)
    {
        // User is included because UserName is read during mapping. AsQueryable keeps the variable
        // typed as IQueryable so the ordered queries below can be assigned back to it. The type
        // match is case-insensitive, and any unrecognised value sorts by points, then level.
        var profiles = _context.UserOperationsProfiles
            .Include(p => p.User)
            .Where(p => p.DeletedAt == null)
            .AsQueryable();

        // Apply sorting based on leaderboard type
        profiles = query.LeaderboardType.ToLower() switch
        {
            "level" => profiles.OrderByDescending(p => p.CurrentLevel).ThenByDescending(p => p.TotalPoints),
            "streak" => profiles.OrderByDescending(p => p.CurrentStreak).ThenByDescending(p => p.LongestStreak),
            "sessions" => profiles.OrderByDescending(p => p.TotalSessionsCompleted).ThenByDescending(p => p.TotalPoints),
            _ => profiles.OrderByDescending(p => p.TotalPoints).ThenByDescending(p => p.CurrentLevel)
        };

        // Take runs after the ordering, so the limit keeps the top entries by the chosen key.
        profiles = profiles.Take(query.Limit);

        var profileResults = await profiles.ToListAsync(cancellationToken);

        // Batch-fetch certification data to avoid N+1 queries
        var userIds = profileResults.Select(p => p.UserId).ToList();
        // Per user, this counts active certifications, takes the highest CertificationLevel, and
        // picks the CertificationType of a highest-level row.
        var certificationData = await _context.OperatorCertifications
            .Where(c => userIds.Contains(c.UserId) && c.IsActive && c.DeletedAt == null)
            .GroupBy(c => c.UserId)
            .Select(g => new
            {
                UserId = g.Key,
                CertificationCount = g.Count(),
                HighestLevel = g.Max(c => c.CertificationLevel),
                TopCertification = g.OrderByDescending(c => c.CertificationLevel)
                    .Select(c => c.CertificationType)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // GroupBy yields one row per user, so the keys are unique and ToDictionary cannot hit a
        // duplicate key.
        var certificationDict = certificationData.ToDictionary(c => c.UserId);

        // Map to DTOs
        var leaderboard = new List<OperatorLeaderboardEntryDto>();
        // Ranks follow list position, so profiles tied on both sort keys still get distinct
        // consecutive ranks.
        int rank = 1;

        foreach (var profile in profileResults)
        {
            // Users with no active certifications have no entry, which leaves certData null; the
            // mapping then uses zero counts and a null TopCertification.
            certificationDict.TryGetValue(profile.UserId, out var certData);

            leaderboard.Add(new OperatorLeaderboardEntryDto
            {
                UserId = profile.UserId,
                UserName = profile.User.UserName ?? "Unknown",
                PreferredRole = profile.PreferredRole,
                Rank = rank++,
                TotalPoints = profile.TotalPoints,
                CurrentLevel = profile.CurrentLevel,
                SkillLevel = profile.SkillLevel,
                TotalSessionsCompleted = profile.TotalSessionsCompleted,
                CurrentStreak = profile.CurrentStreak,
                LongestStreak = profile.LongestStreak,
                LastSessionDate = profile.LastSessionDate,
                CertificationCount = certData?.CertificationCount ?? 0,
                HighestCertificationLevel = certData?.HighestLevel ?? 0,
                TopCertification = certData?.TopCertification
            });
        }

        return leaderboard;
    }
}
