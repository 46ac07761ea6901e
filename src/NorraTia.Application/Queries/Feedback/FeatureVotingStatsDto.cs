/*
 * Carries aggregate feature-voting figures: request, vote, voter and weighted-score totals, a
 * request count for each status, counts for the current week, a tally per category and a list of
 * top requests. Both collections start empty rather than null.
 */
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class FeatureVotingStatsDto
{
    public int TotalFeatureRequests { get; set; }
    public int TotalVotes { get; set; }
    public int UniqueVoters { get; set; }
    public decimal TotalWeightedScore { get; set; }
    public int NewRequests { get; set; }
    public int UnderReviewRequests { get; set; }
    public int PlannedRequests { get; set; }
    public int InProgressRequests { get; set; }
    public int ShippedRequests { get; set; }
    public int DeclinedRequests { get; set; }
    public int RequestsThisWeek { get; set; }
    public int VotesThisWeek { get; set; }
    public Dictionary<string, int> ByCategory { get; set; } = new();
    public List<FeatureRequestListDto> TopRequests { get; set; } = new();
}
