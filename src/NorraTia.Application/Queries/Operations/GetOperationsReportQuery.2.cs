/*
 * Builds a report for one operating session of the current organization. The handler loads the
 * session with its trains and copies the stored session totals into a GetOperationsReportResult.
 * It then sums PointsEarned across the loaded trains and appends one TrainOperationSummary per
 * train. A missing organization, an unknown or soft-deleted session, or any exception gives
 * Success false with ErrorMessage and leaves the report fields at their defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting operations session report
/// </summary>
public class GetOperationsReportQuery : IQuery<GetOperationsReportResult>
{
    /// <summary>
    /// Session to report on. Sessions of other organizations read as not found.
    /// </summary>
    public Guid SessionId { get; set; }
}

/// <summary>
/// Query handler for getting operations session report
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

    public async Task<GetOperationsReportResult> HandleAsync(
        GetOperationsReportQuery query,
        CancellationToken cancellationToken = default)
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

            // Both TotalPointsEarned and the per-train summaries are built from the Trains
            // collection loaded by this Include.
            var session = await _context.OperatingSessions
                .Include(s => s.Trains)
                .FirstOrDefaultAsync(
                    s => s.Id == query.SessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null,
                    cancellationToken);

            if (session == null)
            {
                return new GetOperationsReportResult
                {
                    Success = false,
                    ErrorMessage = "Session not found"
                };
            }

            // Most counters come straight from the session row, while TotalPointsEarned is summed
            // here. For example, trains with 10, 0 and 5 points give 15, and a session with no
            // trains gives 0. TrainsOperated is the stored value and is not compared with the
            // number of loaded trains.
            var report = new GetOperationsReportResult
            {
                Success = true,
                SessionName = session.SessionName,
                StartedAt = session.StartedAt,
                CompletedAt = session.CompletedAt,
                DurationMinutes = session.DurationMinutes,
                TrainsOperated = session.TrainsOperated,
                TotalCarMovements = session.TotalCarMovements,
                SwitchlistMovesCompleted = session.SwitchlistMovesCompleted,
                SwitchlistMovesTotal = session.SwitchlistMovesTotal,
                CompletionPercentage = session.CompletionPercentage,
                TotalPointsEarned = session.Trains.Sum(t => t.PointsEarned)
            };

            // Add train summaries
            foreach (var train in session.Trains)
            {
                // TrainName joins symbol and name with " - ", so symbol X1 with name Local gives
                // "X1 - Local", and a null name leaves "X1 - ". Summaries follow the collection's
                // order, since no sort is applied.
                report.TrainSummaries.Add(new TrainOperationSummary
                {
                    TrainName = $"{train.TrainSymbol} - {train.TrainName}",
                    CarsHandled = train.ActualCount,
                    MovesCompleted = train.SwitchlistMovesCompleted,
                    PointsEarned = train.PointsEarned
                });
            }

            return report;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the session id and returned as
            // a generic failure.
            _logger.LogError(ex, "Error querying operations report for session {SessionId}", query.SessionId);
            return new GetOperationsReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the operations report"
            };
        }
    }
}

/// <summary>
/// Result for the GetOperationsReport query
/// </summary>
public class GetOperationsReportResult
{
    /// <summary>
    /// False with ErrorMessage set on every failure path; the remaining fields then hold their
    /// defaults.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int? DurationMinutes { get; set; }
    public int TrainsOperated { get; set; }
    public int TotalCarMovements { get; set; }
    public int SwitchlistMovesCompleted { get; set; }
    public int SwitchlistMovesTotal { get; set; }
    /// <summary>
    /// Copied from the session as stored. It is not derived here from SwitchlistMovesCompleted and
    /// SwitchlistMovesTotal.
    /// </summary>
    public decimal CompletionPercentage { get; set; }
    public int TotalPointsEarned { get; set; }
    public List<TrainOperationSummary> TrainSummaries { get; set; } = new();
}

/// <summary>
/// Summary of operations for a single train
/// </summary>
public class TrainOperationSummary
{
    /// <summary>
    /// Holds the symbol and name combined in the handler's "symbol - name" format.
    /// </summary>
    public string TrainName { get; set; } = string.Empty;
    public int CarsHandled { get; set; }
    public int MovesCompleted { get; set; }
    public int PointsEarned { get; set; }
}
