/*
 * Wraps the landing data service's statistics in a result envelope for the public landing page.
 * The query carries no parameters. The handler only forwards the cancellation token and stores the
 * returned LandingStatsDto in Data; on any exception it logs it and returns Success false with a
 * fixed message and Data left null.
 */
using NorraTia.Application.DTOs.Landing;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Landing;

/// <summary>
/// Query to get public landing page statistics
/// </summary>
public class GetLandingStatsQuery : IQuery<GetLandingStatsResult>
{
}

/// <summary>
/// Result of landing stats query
/// </summary>
public class GetLandingStatsResult
{
    public bool Success { get; set; }
    public LandingStatsDto? Data { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for GetLandingStatsQuery
/// </summary>
public class GetLandingStatsQueryHandler : IQueryHandler<GetLandingStatsQuery, GetLandingStatsResult>
{
    private readonly ILandingDataService _landingDataService;
    private readonly ILogger<GetLandingStatsQueryHandler> _logger;

    public GetLandingStatsQueryHandler(
        ILandingDataService landingDataService,
        ILogger<GetLandingStatsQueryHandler> logger)
    {
        _landingDataService = landingDataService;
        _logger = logger;
    }

    public async Task<GetLandingStatsResult> HandleAsync(GetLandingStatsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var statsData = await _landingDataService.GetStatsAsync(cancellationToken);

            return new GetLandingStatsResult
            {
                Success = true,
                Data = statsData
            };
        }
        catch (Exception ex)
        {
            // The exception, including a cancellation, is not rethrown, so a caller only learns of
            // failure through Success and ErrorMessage.
            _logger.LogError(ex, "Error retrieving landing page statistics");
            return new GetLandingStatsResult
            {
                Success = false,
                ErrorMessage = "Failed to retrieve statistics"
            };
        }
    }
}
