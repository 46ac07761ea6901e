/*
 * Builds a valuation history report for one rolling stock item, using the request's RollingStockId
 * and optional DaysBack. It first checks that the item exists and is not soft-deleted, then loads
 * its valuation records newest first. From those records it derives the current value, 30- and
 * 90-day changes, and the all-time high and low. Every outcome, including an exception, is
 * returned as a Result rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

public class GetValuationHistoryQueryHandler(
    IApplicationDbContext context,
    ILogger<GetValuationHistoryQueryHandler> logger)
    : IQueryHandler<GetValuationHistoryQuery, Result<ValuationHistoryDto>>
{
    private readonly IApplicationDbContext _context = context;
    private readonly ILogger<GetValuationHistoryQueryHandler> _logger = logger;

    public async Task<Result<ValuationHistoryDto>> HandleAsync(
        GetValuationHistoryQuery query,
        CancellationToken cancellationToken)
    {
        // Any exception, including a cancellation, is logged and turned into a Failure that
        // carries the exception message.
        try
        {
            // First verify the rolling stock exists
            var rollingStock = await _context.RollingStocks
                .AsNoTracking()
                .Where(rs => rs.Id == query.RollingStockId && rs.DeletedAt == null)
                .Select(rs => new
                {
                    rs.Id,
                    rs.Name,
                    rs.Manufacturer,
                    rs.CatalogNumber
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A missing item and a soft-deleted one (DeletedAt set) give the same failure, and no
            // history query is run for either.
            if (rollingStock == null)
            {
                return Result<ValuationHistoryDto>.Failure("Rolling stock not found");
            }

            // Build query for valuation history
            var historyQuery = _context.ValuationHistories
                .AsNoTracking()
                .Where(vh => vh.RollingStockId == query.RollingStockId);

            // Apply date filter if specified
            if (query.DaysBack.HasValue)
            {
                // The cutoff is inclusive because the filter uses >=. With DaysBack of 7, only
                // records created in the last 7 days are kept. The filter also narrows the trend
                // figures below: if DaysBack is under 30, no record is old enough to serve as a
                // 30-day baseline, so Change30Days stays null.
                var cutoffDate = DateTime.UtcNow.AddDays(-query.DaysBack.Value);
                historyQuery = historyQuery.Where(vh => vh.CreatedAt >= cutoffDate);
            }

            // Execute query
            var dataPoints = await historyQuery
                .OrderByDescending(vh => vh.CreatedAt)
                .Select(vh => new ValuationDataPoint
                {
                    ValuationId = vh.Id,
                    Date = vh.CreatedAt,
                    Value = vh.EstimatedValue,
                    Confidence = vh.ConfidenceScore,
                    Method = vh.Method.ToString(),
                    IsUserAdjusted = vh.IsUserAdjusted,
                    ComparablesCount = vh.ComparableSalesCount ?? 0
                })
                .ToListAsync(cancellationToken);

            // Calculate trends and statistics
            var result = new ValuationHistoryDto
            {
                RollingStockId = rollingStock.Id,
                ItemName = rollingStock.Name ?? "Unknown Item",
                Manufacturer = rollingStock.Manufacturer,
                CatalogNumber = rollingStock.CatalogNumber,
                TotalValuations = dataPoints.Count,
                DataPoints = dataPoints.OrderBy(v => v.Date).ToList()
            };

            // Calculate trends if we have data
            if (dataPoints.Count > 0)
            {
                // dataPoints is still sorted newest first, because the ascending copy went only to
                // result.DataPoints.
                var latest = dataPoints.OrderByDescending(v => v.Date).First();
                result.CurrentValue = latest.Value;

                // Calculate 30-day trend
                var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);
                // The baseline is the newest record dated at or before 30 days ago, not a record
                // from exactly 30 days ago. If no record is that old, the 30-day fields stay null.
                var oldValue30 = dataPoints
                    .Where(v => v.Date <= thirtyDaysAgo)
                    .OrderByDescending(v => v.Date)
                    .Select(v => (decimal?)v.Value)
                    .FirstOrDefault();

                if (oldValue30.HasValue)
                {
                    result.Change30Days = result.CurrentValue - oldValue30;
                    // The absolute change is set for any baseline, but the percentage is set only
                    // for a positive baseline, which avoids dividing by zero. For example, a
                    // baseline of 100 and a current value of 120 give a change of 20 and 20
                    // percent.
                    result.ChangePercent30Days = oldValue30 > 0
                        ? ((result.Change30Days / oldValue30) * 100)
                        : null;
                }

                // Calculate 90-day trend
                var ninetyDaysAgo = DateTime.UtcNow.AddDays(-90);
                var oldValue90 = dataPoints
                    .Where(v => v.Date <= ninetyDaysAgo)
                    .OrderByDescending(v => v.Date)
                    .Select(v => (decimal?)v.Value)
                    .FirstOrDefault();

                if (oldValue90.HasValue)
                {
                    // Works the same way as the 30-day figures, but with a baseline at or before
                    // 90 days ago.
                    result.Change90Days = result.CurrentValue - oldValue90;
                    result.ChangePercent90Days = oldValue90 > 0
                        ? ((result.Change90Days / oldValue90) * 100)
                        : null;
                }

                // All-time high and low
                var maxPoint = dataPoints.MaxBy(v => v.Value);
                // When several records share the top or bottom value, MaxBy and MinBy return the
                // first one in the newest-first list, so the reported date is the most recent one.
                var minPoint = dataPoints.MinBy(v => v.Value);

                if (maxPoint != null)
                {
                    result.AllTimeHigh = maxPoint.Value;
                    result.AllTimeHighDate = maxPoint.Date;
                }

                if (minPoint != null)
                {
                    result.AllTimeLow = minPoint.Value;
                    result.AllTimeLowDate = minPoint.Date;
                }
            }

            // The count is logged even when it is zero, which happens when the item exists but has
            // no records in the window.
            _logger.LogInformation(
                "Retrieved {Count} valuation data points for RollingStock {RollingStockId}",
                dataPoints.Count,
                query.RollingStockId);

            return Result<ValuationHistoryDto>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error retrieving valuation history for RollingStock {RollingStockId}",
                query.RollingStockId);
            return Result<ValuationHistoryDto>.Failure(
                $"Failed to retrieve valuation history: {ex.Message}");
        }
    }
}
