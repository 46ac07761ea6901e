using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// The organisation's figures set against the averages of its tracked competitors.
/// </summary>
public class CompetitorBenchmark
{
    public decimal YourEngagementRate { get; set; }
    public decimal AvgCompetitorEngagementRate { get; set; }
    public int YourFollowers { get; set; }
    public int AvgCompetitorFollowers { get; set; }
    public decimal YourPostFrequency { get; set; }
    public decimal AvgCompetitorPostFrequency { get; set; }
    public int Ranking { get; set; }
    public int TotalCompetitors { get; set; }
    public List<CompetitorComparison> Comparisons { get; set; } = new();
}

/// <summary>
/// Latest snapshot of one competitor account on one platform.
/// </summary>
public class CompetitorComparison
{
    public Guid CompetitorId { get; set; }
    public string CompetitorName { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public int FollowerCount { get; set; }
    public decimal EngagementRate { get; set; }
    public int PostsThisPeriod { get; set; }
    public int FollowerGrowth { get; set; }
    public decimal FollowerGrowthRate { get; set; }
}
