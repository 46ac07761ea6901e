using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to generate a detailed report for a completed operating session
/// </summary>
public class GetOperationsReportQuery : IQuery<GetOperationsReportResult>
{
    /// <summary>
    /// The operating session ID
    /// </summary>
    public Guid SessionId { get; set; }
}

/// <summary>
/// Report result with detailed metrics for a completed operating session
/// </summary>
public class GetOperationsReportResult
{
    /// <summary>
    /// Whether the query succeeded
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if Success is false
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Name of the operating session
    /// </summary>
    public string SessionName { get; set; } = string.Empty;

    /// <summary>
    /// When the session started (UTC)
    /// </summary>
    public DateTime? StartedAt { get; set; }

    /// <summary>
    /// When the session completed (UTC)
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Duration of the session in minutes
    /// </summary>
    public int? DurationMinutes { get; set; }

    /// <summary>
    /// Total points earned across all switch lists
    /// </summary>
    public int TotalPointsEarned { get; set; }

    /// <summary>
    /// Total moves completed across all switch lists
    /// </summary>
    public int SwitchlistMovesCompleted { get; set; }

    /// <summary>
    /// Total moves across all switch lists
    /// </summary>
    public int SwitchlistMovesTotal { get; set; }

    /// <summary>
    /// Completion percentage (0-100)
    /// </summary>
    public decimal CompletionPercentage { get; set; }

    /// <summary>
    /// Number of train symbols operated
    /// </summary>
    public int TrainsOperated { get; set; }

    /// <summary>
    /// Total car movements across all trains
    /// </summary>
    public int TotalCarMovements { get; set; }

    /// <summary>
    /// Per-train operation summaries
    /// </summary>
    public List<TrainOperationSummary> TrainSummaries { get; set; } = new();
}

/// <summary>
/// Summary metrics for a single train symbol operation
/// </summary>
public class TrainOperationSummary
{
    /// <summary>
    /// Train symbol or name
    /// </summary>
    public string TrainName { get; set; } = string.Empty;

    /// <summary>
    /// Number of cars handled
    /// </summary>
    public int CarsHandled { get; set; }

    /// <summary>
    /// Number of moves completed
    /// </summary>
    public int MovesCompleted { get; set; }

    /// <summary>
    /// Points earned from this train
    /// </summary>
    public int PointsEarned { get; set; }
}

/// <summary>
/// Handler for GetOperationsReportQuery
/// </summary>
public class GetOperationsReportQueryHandler : IQueryHandler<GetOperationsReportQuery, GetOperationsReportResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetOperationsReportQueryHandler> _logger;

    public GetOperationsReportQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetOperationsReportQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Every read is filtered by the current organization, so a session ID belonging to another
    /// organization reports "not found" rather than leaking its data.
    /// </summary>
    public async Task<GetOperationsReportResult> HandleAsync(GetOperationsReportQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetOperationsReportResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Load session
            var session = await _context.OperatingSessions
                .FirstOrDefaultAsync(
                    s => s.Id == query.SessionId
                      && s.OrganizationId == tenantId.Value
                      && s.DeletedAt == null,
                    cancellationToken);

            if (session is null)
            {
                return new GetOperationsReportResult
                {
                    Success = false,
                    ErrorMessage = "Operating session not found"
                };
            }

            // Load all switch lists for this session
            var switchLists = await _context.SwitchLists
                .Include(s => s.Moves)
                .Where(
                    s => s.OpsSessionId == query.SessionId
                      && s.OrganizationId == tenantId.Value
                      && s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Calculate aggregate metrics
            var report = new GetOperationsReportResult
            {
                Success = true,
                SessionName = session.Name,
                StartedAt = session.StartedAtUtc,
                TotalPointsEarned = switchLists.Sum(s => s.PointsEarned),
                SwitchlistMovesCompleted = switchLists.Sum(s => s.MovesCompleted),
                SwitchlistMovesTotal = switchLists.Sum(s => s.TotalMoves)
            };

            // Determine session completion time
            if (session.StartedAtUtc.HasValue)
            {
                // The latest switch list completion stands in for the session's end. Switch lists
                // that have not completed are skipped, and if none has completed the value is
                // null.
                var latestCompletion = switchLists
                    .Where(s => s.CompletedAt.HasValue)
                    .OrderByDescending(s => s.CompletedAt)
                    .Select(s => s.CompletedAt)
                    .FirstOrDefault();

                // With no completed switch list, the session is treated as still running. The
                // duration then grows on each call; for example, a start 90 minutes ago reports
                // 90.
                var sessionCompletionTime = latestCompletion ?? DateTime.UtcNow;
                report.CompletedAt = sessionCompletionTime;
                // The cast truncates rather than rounds, so 59.9 minutes reports as 59. A
                // completion earlier than the start would give a negative value.
                report.DurationMinutes = (int)(sessionCompletionTime - session.StartedAtUtc.Value).TotalMinutes;
            }

            // Calculate completion percentage
            if (report.SwitchlistMovesTotal > 0)
            {
                // This runs only when the total is above zero, so division by zero cannot occur
                // and an empty session keeps 0. For example, 7 of 9 moves gives 77.8, rounded to
                // one decimal.
                report.CompletionPercentage = Math.Round(
                    ((decimal)report.SwitchlistMovesCompleted / report.SwitchlistMovesTotal) * 100,
                    1);
            }

            // Group by train to create per-train summaries
            var trainGroups = switchLists
                .GroupBy(s => s.TrainSymbol)
                .ToList();

            // Switch lists sharing a train symbol are merged into one summary, so a train run on
            // three lists appears once with summed totals.
            foreach (var trainGroup in trainGroups)
            {
                var trainSummary = new TrainOperationSummary
                {
                    TrainName = trainGroup.Key,
                    CarsHandled = trainGroup.Sum(s => s.TotalCars),
                    MovesCompleted = trainGroup.Sum(s => s.MovesCompleted),
                    PointsEarned = trainGroup.Sum(s => s.PointsEarned)
                };

                report.TrainSummaries.Add(trainSummary);
            }

            // Both values come from the per-train summaries, so a train counts once however many
            // switch lists it has. Car movements here are the sum of TotalCars, not of completed
            // moves.
            report.TrainsOperated = report.TrainSummaries.Count;
            report.TotalCarMovements = report.TrainSummaries.Sum(t => t.CarsHandled);

            return report;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged and turned into a failed result
            // instead of being rethrown.
            _logger.LogError(ex, "Error querying operations report for session {SessionId}", query.SessionId);
            return new GetOperationsReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the operations report"
            };
        }
    }
}
