/*
 * Collects a user's overall certification totals from the certification service and copies them
 * into a flat result with a Success flag. The user is the one named in the query, or the current
 * user when the query leaves UserId null. An empty resolved ID is rejected before the service is
 * called. Any exception is logged and returned as a failure result with zeroed figures and an
 * empty badge list.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to get user's overall certification statistics.
/// </summary>
public class GetUserCertificationStatsQuery : IQuery<GetUserCertificationStatsResult>
{
    /// <summary>
    /// Only null falls back to the current user. An explicit Guid.Empty is kept and then rejected
    /// as a missing ID.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// On failure every count and average stays zero and EarnedBadges stays an empty list, so a failed
/// call looks like a user with no certificates unless Success is checked.
/// </summary>
public class GetUserCertificationStatsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TotalCertificates { get; set; }
    public int CompletedCertificates { get; set; }
    public int InProgressCertificates { get; set; }
    public int MasterCertifications { get; set; }
    public int SeniorCertifications { get; set; }
    public decimal TotalTrainingHours { get; set; }
    public decimal AverageScore { get; set; }
    public decimal HighestMultiplier { get; set; }
    public List<string> EarnedBadges { get; set; } = new();
}

public class GetUserCertificationStatsQueryHandler : IQueryHandler<GetUserCertificationStatsQuery, GetUserCertificationStatsResult>
{
    private readonly ICertificationService _certificationService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserCertificationStatsQueryHandler> _logger;

    public GetUserCertificationStatsQueryHandler(
        ICertificationService certificationService,
        ICurrentUserService currentUserService,
        ILogger<GetUserCertificationStatsQueryHandler> logger)
    {
        _certificationService = certificationService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<GetUserCertificationStatsResult> HandleAsync(
        GetUserCertificationStatsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The ?? operator replaces only null. A query with UserId set to some ID reads that
            // user's stats, whoever is signed in.
            var userId = query.UserId ?? _currentUserService.UserId;

            // Catches both an explicit empty ID and a current-user service that reports Guid.Empty
            // when nobody is signed in.
            if (userId == Guid.Empty)
            {
                return new GetUserCertificationStatsResult
                {
                    Success = false,
                    ErrorMessage = "User ID is required"
                };
            }

            var stats = await _certificationService.GetUserStatsAsync(
                userId,
                cancellationToken);

            return new GetUserCertificationStatsResult
            {
                Success = true,
                TotalCertificates = stats.TotalCertificates,
                CompletedCertificates = stats.CompletedCertificates,
                InProgressCertificates = stats.InProgressCertificates,
                MasterCertifications = stats.MasterCertifications,
                SeniorCertifications = stats.SeniorCertifications,
                TotalTrainingHours = stats.TotalTrainingHours,
                AverageScore = stats.AverageScore,
                HighestMultiplier = stats.HighestMultiplier,
                EarnedBadges = stats.EarnedBadges
            };
        }
        catch (Exception ex)
        {
            // Unlike the tier handler, the log entry does not include the user ID. A cancelled
            // request also lands here and becomes a failure result.
            _logger.LogError(ex, "Error getting user certification stats");
            return new GetUserCertificationStatsResult
            {
                Success = false,
                ErrorMessage = "Failed to get certification statistics"
            };
        }
    }
}
