/*
 * Builds feature-request voting statistics for an admin view. The optional date, category and
 * status filters are applied to both feature requests and votes. Both filtered sets are then
 * loaded into memory and reduced there into one statistics DTO. Any exception is logged and turned
 * into a failed result instead of being rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get feature request voting statistics
/// </summary>
public class GetFeatureVotingStatsQuery : IQuery<GetFeatureVotingStatsResult>
{
    /// <summary>
    /// FromDate and ToDate are inclusive bounds on CreatedAt. Requests and votes are each filtered
    /// by their own CreatedAt, so an in-range vote on a request created before FromDate still
    /// counts.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    /// <summary>
    /// A null or empty Category or Status means that filter is not applied.
    /// </summary>
    public string? Category { get; set; }
    public string? Status { get; set; }
    public DateTime? SnapshotDate { get; set; }
}

public class GetFeatureVotingStatsResult
{
    /// <summary>
    /// When IsSuccess is false, ErrorMessage is set and Stats is left null.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public FeatureVotingStatsDto? Stats { get; set; }
}

public class GetFeatureVotingStatsQueryHandler : IQueryHandler<GetFeatureVotingStatsQuery, GetFeatureVotingStatsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFeatureVotingStatsQueryHandler> _logger;

    public GetFeatureVotingStatsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetFeatureVotingStatsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetFeatureVotingStatsResult> HandleAsync(
        GetFeatureVotingStatsQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // Base query for feature requests
            var requestsQuery = _context.FeatureRequests
                .AsNoTracking()
                .Where(f => f.DeletedAt == null);

            // Deleted votes are excluded here, in the same way as deleted requests above.
            var votesQuery = _context.FeatureVotes
                .AsNoTracking()
                .Where(v => v.DeletedAt == null);

            // Apply filters
            if (query.FromDate.HasValue)
            {
                requestsQuery = requestsQuery.Where(f => f.CreatedAt >= query.FromDate.Value);
                votesQuery = votesQuery.Where(v => v.CreatedAt >= query.FromDate.Value);
            }

            if (query.ToDate.HasValue)
            {
                requestsQuery = requestsQuery.Where(f => f.CreatedAt <= query.ToDate.Value);
                votesQuery = votesQuery.Where(v => v.CreatedAt <= query.ToDate.Value);
            }

            if (!string.IsNullOrEmpty(query.Category))
            {
                requestsQuery = requestsQuery.Where(f => f.Category == query.Category);
                // Votes have no category of their own, so a vote is kept only if some request with
                // its FeatureRequestId has the requested category. The status filter below works
                // the same way.
                votesQuery = votesQuery.Where(v => _context.FeatureRequests.Any(f => f.Id == v.FeatureRequestId && f.Category == query.Category));
            }

            if (!string.IsNullOrEmpty(query.Status))
            {
                requestsQuery = requestsQuery.Where(f => f.Status == query.Status);
                votesQuery = votesQuery.Where(v => _context.FeatureRequests.Any(f => f.Id == v.FeatureRequestId && f.Status == query.Status));
            }

            // Both queries are awaited one after the other on the same context, and every
            // aggregate below is computed in memory on these lists.
            var requests = await requestsQuery.ToListAsync(cancellationToken);
            var votes = await votesQuery.ToListAsync(cancellationToken);

            // This is a rolling seven-day window from the current UTC time, applied inside the
            // already filtered sets. For example, if ToDate is ten days ago, both weekly counts
            // are zero.
            var weekAgo = DateTime.UtcNow.AddDays(-7);

            // TotalVotes sums VoteValue while VotesThisWeek counts rows, so votes valued 1, 1 and
            // -1 give a total of 1 and a weekly count of 3. A status outside the six literals is
            // counted in TotalFeatureRequests but in no status bucket. TopRequests takes the ten
            // highest by the request's stored WeightedScore, not by a score rebuilt from the
            // filtered votes.
            var stats = new FeatureVotingStatsDto
            {
                TotalFeatureRequests = requests.Count,
                TotalVotes = votes.Sum(v => v.VoteValue),
                UniqueVoters = votes.Select(v => v.UserId).Distinct().Count(),
                TotalWeightedScore = votes.Sum(v => v.WeightedValue),
                
                NewRequests = requests.Count(f => f.Status == "new"),
                UnderReviewRequests = requests.Count(f => f.Status == "under_review"),
                PlannedRequests = requests.Count(f => f.Status == "planned"),
                InProgressRequests = requests.Count(f => f.Status == "in_progress"),
                ShippedRequests = requests.Count(f => f.Status == "shipped"),
                DeclinedRequests = requests.Count(f => f.Status == "declined"),
                
                ByCategory = requests
                    .GroupBy(f => f.Category)
                    .ToDictionary(g => g.Key, g => g.Count()),
                
                RequestsThisWeek = requests.Count(f => f.CreatedAt >= weekAgo),
                VotesThisWeek = votes.Count(v => v.CreatedAt >= weekAgo),
                
                TopRequests = requests
                    .OrderByDescending(f => f.WeightedScore)
                    .Take(10)
                    .Select(f => new FeatureRequestListDto
                    {
                        Id = f.Id,
                        PublicId = f.PublicId,
                        Title = f.Title,
                        Category = f.Category,
                        Status = f.Status,
                        TotalVotes = f.TotalVotes,
                        WeightedScore = f.WeightedScore,
                        IsAnonymous = f.IsAnonymous,
                        CreatedAt = f.CreatedAt,
                        PlannedRelease = f.PlannedRelease
                    })
                    .ToList()
            };

            return new GetFeatureVotingStatsResult
            {
                IsSuccess = true,
                Stats = stats
            };
        }
        catch (Exception ex)
        {
            // The caller gets only a generic message, and the exception details go only to the
            // log.
            _logger.LogError(ex, "Error getting feature voting stats");
            return new GetFeatureVotingStatsResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching voting statistics"
            };
        }
    }
}
