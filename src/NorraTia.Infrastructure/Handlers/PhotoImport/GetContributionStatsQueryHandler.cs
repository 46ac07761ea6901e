/*
 * Builds a user's photo-contribution statistics by loading that user's ResearchPhoto rows,
 * counting all and accepted photos, and summing points. The point total then picks a rank, and the
 * counts and points together pick badges. Any exception is logged and an empty result is returned
 * in place of the figures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Queries.PhotoImport;
using NorraTia.Domain.Entities.Research;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Handlers.PhotoImport;

/// <summary>
/// Handler for getting contribution statistics and gamification data.
/// </summary>
public class GetContributionStatsQueryHandler : IQueryHandler<GetContributionStatsQuery, ContributionStatsResult>
{
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<GetContributionStatsQueryHandler> _logger;

    /// <summary>
    /// Each photo earns 10 points, and any attribution other than Anonymous adds 5, so an
    /// attributed photo is worth 15.
    /// </summary>
    private const int PointsPerPhoto = 10;
    private const int BonusPointsForAttributed = 5;

    public GetContributionStatsQueryHandler(
        TenantDbContext dbContext,
        ILogger<GetContributionStatsQueryHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<ContributionStatsResult> HandleAsync(GetContributionStatsQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Only three fields are read per photo, and a photo counts as accepted when its
            // EntityId is not Guid.Empty.
            var contributions = await _dbContext.Set<ResearchPhoto>()
                .Where(p => p.ContributorUserId == query.UserId)
                .Select(p => new { p.Id, p.AttributionPreference, IsAccepted = p.EntityId != Guid.Empty })
                .ToListAsync(cancellationToken);

            var totalContributions = contributions.Count;
            var acceptedContributions = contributions.Count(c => c.IsAccepted);

            // For example, three photos with one anonymous give 10 + 15 + 15 = 40 points.
            var pointsEarned = contributions.Sum(c =>
            {
                var points = PointsPerPhoto;
                if (c.AttributionPreference != ContributionAttribution.Anonymous)
                    points += BonusPointsForAttributed;
                return points;
            });

            var rank = DetermineRank(pointsEarned);
            var badges = DetermineBadges(totalContributions, acceptedContributions, pointsEarned);

            return new ContributionStatsResult
            {
                TotalContributions = totalContributions,
                AcceptedContributions = acceptedContributions,
                ContributionPoints = pointsEarned,
                Rank = rank,
                BadgesEarned = badges
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting contribution stats for user {UserId}", query.UserId);
            // On failure, callers get the result's default values instead of an exception.
            return new ContributionStatsResult();
        }
    }

    private static string DetermineRank(int points)
    {
        // The first matching arm wins, so thresholds run from high to low: 40 points gives
        // "Novice", 100 gives "Apprentice", and 0 gives "New Member".
        return points switch
        {
            >= 10000 => "Railroad Historian",
            >= 5000 => "Master Contributor",
            >= 2500 => "Expert Contributor",
            >= 1000 => "Senior Contributor",
            >= 500 => "Contributor",
            >= 100 => "Apprentice",
            > 0 => "Novice",
            _ => "New Member"
        };
    }

    private static List<string> DetermineBadges(int total, int accepted, int points)
    {
        // Each condition is checked on its own, so badges accumulate; for example, 100 photos earn
        // all four count badges up to "Century Club".
        var badges = new List<string>();

        if (total >= 1) badges.Add("First Contribution");
        if (total >= 10) badges.Add("Dedicated Contributor");
        if (total >= 50) badges.Add("Prolific Contributor");
        if (total >= 100) badges.Add("Century Club");
        if (total >= 500) badges.Add("Photo Archivist");
        if (accepted >= 10) badges.Add("Quality Contributor");
        if (accepted >= 50) badges.Add("Trusted Source");
        // The total > 0 guard keeps a user with no photos from earning this badge through 0 == 0.
        if (total > 0 && accepted == total) badges.Add("Perfect Record");
        if (points >= 1000) badges.Add("1K Points");
        if (points >= 5000) badges.Add("5K Points");
        if (points >= 10000) badges.Add("10K Points");

        return badges;
    }
}
