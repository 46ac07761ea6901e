/*
 * Records and reports market valuations of rolling stock, always scoped to the organization id
 * supplied by ICurrentUserService. The two write paths check the subscription plan's
 * HasValuationsAccess first. They then stage new ValuationHistory rows, copy the estimated value
 * onto the matching tracked rolling stock, and persist everything with one SaveChangesAsync call.
 * The read paths query the organization's valuations, often joined to non-deleted rolling stock,
 * and shape them into DTOs: per-item history and trend, a collection summary, a filterable
 * organization-wide list, and market trend figures built only from the organization's own
 * valuations. No state is kept between calls except what the injected context's change tracker
 * holds until it is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of valuation history tracking service.
/// </summary>
public class ValuationHistoryService : IValuationHistoryService
{
    /// <summary>
    /// Tracks added valuation rows and modified rolling stock until SaveChangesAsync writes them.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Source of OrganizationId, which stamps new records and filters every query in this class.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Used only by the two write methods to read the plan's valuation access flag.
    /// </summary>
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<ValuationHistoryService> _logger;

    public ValuationHistoryService(
        TenantDbContext context,
        ICurrentUserService currentUser,
        ISubscriptionService subscriptionService,
        ILogger<ValuationHistoryService> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _subscriptionService = subscriptionService;
        _logger = logger;
    }

    /// <summary>
    /// Adds one valuation dated now and mirrors its value onto the rolling stock, then returns the
    /// new record's id. When the plan lacks valuation access the exception is thrown before
    /// anything is staged, so nothing is saved.
    /// </summary>
    public async Task<Guid> RecordValuationAsync(
        Guid rollingStockId,
        decimal estimatedValue,
        ValuationMethod method,
        ValuationSource source,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Verify organization has valuations access
        var planFeatures = await _subscriptionService.GetPlanFeaturesAsync(organizationId, cancellationToken);
        if (!planFeatures.HasValuationsAccess)
        {
            throw new UnauthorizedAccessException("Your subscription plan does not include valuation tracking. Please upgrade to access this feature.");
        }

        // The valuation date is the current UTC time; market data and confidence score are not set
        // on this path, unlike the batch path.
        var valuation = ValuationHistory.Create(
            organizationId,
            rollingStockId,
            estimatedValue,
            method,
            source,
            DateTime.UtcNow);

        // Null, empty or whitespace-only notes are skipped, so AddNotes only receives text with
        // content.
        if (!string.IsNullOrWhiteSpace(notes))
            valuation.AddNotes(notes);

        // Add only stages the row; the insert happens at SaveChangesAsync below, together with the
        // rolling stock change.
        _context.Set<ValuationHistory>().Add(valuation);

        // Also update the current value on the rolling stock
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == rollingStockId && r.OrganizationId == organizationId, cancellationToken);

        // The lookup also matches on organization, so an id belonging to another organization
        // finds nothing. In that case the history row is still saved, but no current value changes
        // and no update is logged.
        if (rollingStock != null)
        {
            rollingStock.SetValuation(estimatedValue);
            _logger.LogInformation(
                "Updated rolling stock {RollingStockId} current value to {Value}",
                rollingStockId, estimatedValue);
        }

        // One save writes both the new history row and the rolling stock's updated current value.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Recorded valuation {ValuationId} for rolling stock {RollingStockId}",
            valuation.Id, rollingStockId);

        return valuation.Id;
    }

    /// <summary>
    /// Returns the item's valuations newest first. Take is applied after the descending sort, so a
    /// limit of 3 yields the three most recent valuations, while a null limit returns all of them.
    /// </summary>
    public async Task<List<ValuationHistoryDto>> GetValuationHistoryAsync(
        Guid rollingStockId,
        int? limit = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        var query = _context.Set<ValuationHistory>()
            .Where(v => v.RollingStockId == rollingStockId && v.OrganizationId == organizationId)
            .OrderByDescending(v => v.ValuationDate)
            .AsQueryable();

        if (limit.HasValue)
            query = query.Take(limit.Value);

        // The rows are materialized before mapping, so the enum ToString calls in the projection
        // run in memory rather than in the database query.
        var history = await query.ToListAsync(cancellationToken);

        // Method and Source are returned as enum names rather than numeric values.
        return history.Select(v => new ValuationHistoryDto
        {
            Id = v.Id,
            RollingStockId = v.RollingStockId,
            ValuationDate = v.ValuationDate,
            EstimatedValue = v.EstimatedValue,
            Method = v.Method.ToString(),
            Source = v.Source.ToString(),
            ConfidenceScore = v.ConfidenceScore,
            MarketLowPrice = v.MarketLowPrice,
            MarketHighPrice = v.MarketHighPrice,
            MarketAveragePrice = v.MarketAveragePrice,
            ComparableSalesCount = v.ComparableSalesCount,
            Notes = v.Notes,
            SourceUrl = v.SourceUrl,
            CreatedAt = v.CreatedAt
        }).ToList();
    }

    /// <summary>
    /// Builds a chronological series for one item over an optional date window and summarizes its
    /// change from first to last valuation.
    /// </summary>
    public async Task<ValuationTrendDto> GetValuationTrendAsync(
        Guid rollingStockId,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        var query = _context.Set<ValuationHistory>()
            .Where(v => v.RollingStockId == rollingStockId && v.OrganizationId == organizationId)
            .AsQueryable();

        // Both bounds are inclusive; either can be omitted to leave that side open.
        if (startDate.HasValue)
            query = query.Where(v => v.ValuationDate >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(v => v.ValuationDate <= endDate.Value);

        // Ascending order is required because First and Last below must be the earliest and latest
        // valuations in the window.
        var valuations = await query.OrderBy(v => v.ValuationDate).ToListAsync(cancellationToken);

        // With no valuations in range, the result is a flat "stable" trend with zero change and no
        // data points, and the value statistics are left at their defaults.
        if (!valuations.Any())
        {
            return new ValuationTrendDto
            {
                RollingStockId = rollingStockId,
                DataPoints = new List<ValuationDataPoint>(),
                TrendDirection = "stable",
                PercentageChange = 0
            };
        }

        var dataPoints = valuations.Select(v => new ValuationDataPoint
        {
            Date = v.ValuationDate,
            Value = v.EstimatedValue,
            Method = v.Method.ToString(),
            Source = v.Source.ToString()
        }).ToList();

        var firstValue = valuations.First().EstimatedValue;
        var lastValue = valuations.Last().EstimatedValue;
        // Worked example: first 200 and last 230 give (30 / 200) * 100 = 15. A first value of zero
        // or below gives 0, which avoids division by zero and reports "stable".
        var percentChange = firstValue > 0 ? ((lastValue - firstValue) / firstValue) * 100 : 0;

        // The thresholds are exclusive, so exactly +5 or -5 percent still counts as "stable".
        var trendDirection = percentChange switch
        {
            > 5 => "increasing",
            < -5 => "decreasing",
            _ => "stable"
        };

        // Highest, lowest and average are computed over the filtered window only, and the current
        // value is the latest valuation in that window.
        return new ValuationTrendDto
        {
            RollingStockId = rollingStockId,
            DataPoints = dataPoints,
            TrendDirection = trendDirection,
            PercentageChange = percentChange,
            CurrentValue = lastValue,
            HighestValue = valuations.Max(v => v.EstimatedValue),
            LowestValue = valuations.Min(v => v.EstimatedValue),
            AverageValue = valuations.Average(v => v.EstimatedValue),
            ValuationCount = valuations.Count
        };
    }

    /// <summary>
    /// Summarizes the organization's non-deleted items using stored current values. Per-type totals
    /// and averages and up to five items with the largest absolute gain over purchase price are
    /// computed in memory from the same list. Only items with a positive purchase price and a
    /// current value above it qualify for that top list.
    /// </summary>
    public async Task<CollectionValuationSummaryDto> GetCollectionValuationSummaryAsync(
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Get all rolling stock with current values
        var rollingStocks = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Each item counts its current value, else its purchase price, else 0. An unvalued item
        // bought for 80 therefore adds 80 to both totals and contributes no appreciation.
        var totalCurrentValue = rollingStocks.Sum(r => r.CurrentValue ?? r.PurchasePrice ?? 0);
        // Items without a purchase price add 0 here, yet they may still add their current value to
        // the total above.
        var totalPurchasePrice = rollingStocks.Sum(r => r.PurchasePrice ?? 0);

        // Get the most recent valuations
        var recentValuations = await _context.Set<ValuationHistory>()
            .Where(v => v.OrganizationId == organizationId)
            .OrderByDescending(v => v.ValuationDate)
            .Take(10)
            .ToListAsync(cancellationToken);

        // The first of the descending list is the latest valuation; the date is null when the
        // organization has none. Because that query takes at most ten rows and does not exclude
        // deleted items, RecentValuationCount is never above ten.
        var lastValuationDate = recentValuations.FirstOrDefault()?.ValuationDate;

        // Group by category
        var valueByCategory = rollingStocks
            .GroupBy(r => r.Type)
            .ToDictionary(
                g => g.Key.ToString(),
                g => new CategoryValuation
                {
                    ItemCount = g.Count(),
                    TotalValue = g.Sum(r => r.CurrentValue ?? r.PurchasePrice ?? 0),
                    AverageValue = g.Average(r => r.CurrentValue ?? r.PurchasePrice ?? 0)
                });

        // Get top appreciating items
        var topAppreciating = rollingStocks
            .Where(r => r.PurchasePrice.HasValue && r.PurchasePrice > 0 && r.CurrentValue.HasValue && r.CurrentValue > r.PurchasePrice)
            .OrderByDescending(r => (r.CurrentValue ?? 0) - (r.PurchasePrice ?? 0))
            .Take(5)
            .Select(r => new ItemValuationSummary
            {
                RollingStockId = r.Id,
                ReportingMark = r.ReportingMark,
                RoadNumber = r.RoadNumber,
                PurchasePrice = r.PurchasePrice ?? 0,
                CurrentValue = r.CurrentValue ?? 0,
                AppreciationAmount = (r.CurrentValue ?? 0) - (r.PurchasePrice ?? 0),
                AppreciationPercent = r.PurchasePrice.HasValue && r.PurchasePrice > 0
                    ? (((r.CurrentValue ?? 0) - r.PurchasePrice.Value) / r.PurchasePrice.Value) * 100
                    : 0
            })
            .ToList();

        // Both the appreciation percentage and the average item value fall back to 0 when the
        // divisor would be zero. For example, purchases of 400 and a current total of 500 give 100
        // appreciation and 25 percent.
        return new CollectionValuationSummaryDto
        {
            TotalItems = rollingStocks.Count,
            TotalCurrentValue = totalCurrentValue,
            TotalPurchasePrice = totalPurchasePrice,
            TotalAppreciation = totalCurrentValue - totalPurchasePrice,
            AppreciationPercent = totalPurchasePrice > 0
                ? ((totalCurrentValue - totalPurchasePrice) / totalPurchasePrice) * 100
                : 0,
            LastValuationDate = lastValuationDate,
            ValueByCategory = valueByCategory,
            TopAppreciatingItems = topAppreciating,
            RecentValuationCount = recentValuations.Count,
            AverageItemValue = rollingStocks.Any() ? totalCurrentValue / rollingStocks.Count : 0
        };
    }

    /// <summary>
    /// Applies many valuations after one access check, each with its own date and optional market
    /// data and confidence score, and writes all of them with a single save. An empty list still
    /// performs the access check, then saves nothing and logs a count of 0.
    /// </summary>
    public async Task BatchUpdateValuationsAsync(
        List<BatchValuationUpdate> updates,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Verify organization has valuations access
        var planFeatures = await _subscriptionService.GetPlanFeaturesAsync(organizationId, cancellationToken);
        if (!planFeatures.HasValuationsAccess)
        {
            throw new UnauthorizedAccessException("Your subscription plan does not include valuation tracking.");
        }

        // Each update issues its own rolling stock query. When two updates name the same item, the
        // tracked entity is returned again, so its current value ends at the later update in list
        // order, whatever the valuation dates are.
        foreach (var update in updates)
        {
            // Create valuation history record
            var valuation = ValuationHistory.Create(
                organizationId,
                update.RollingStockId,
                update.EstimatedValue,
                update.Method,
                update.Source,
                update.ValuationDate);

            if (update.MarketData != null)
            {
                valuation.UpdateMarketData(
                    update.MarketData.LowPrice,
                    update.MarketData.HighPrice,
                    update.MarketData.AveragePrice,
                    update.MarketData.ComparableSalesCount);
            }

            if (update.ConfidenceScore.HasValue)
                valuation.SetConfidenceScore(update.ConfidenceScore.Value);

            _context.Set<ValuationHistory>().Add(valuation);

            // Update rolling stock current value
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == update.RollingStockId && r.OrganizationId == organizationId,
                    cancellationToken);

            // An update whose rolling stock is not found in this organization still adds its
            // history row.
            if (rollingStock != null)
            {
                rollingStock.SetValuation(update.EstimatedValue);
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        // The logged count is the length of the input list, which includes updates whose rolling
        // stock was not found.
        _logger.LogInformation(
            "Batch updated {Count} valuations for organization {OrganizationId}",
            updates.Count, organizationId);
    }

    /// <summary>
    /// Lists every valuation of non-deleted items in the organization, with optional filters and
    /// sorting. Each record is paired with the item's previous valuation to show the change.
    /// </summary>
    public async Task<OrganizationValuationHistoryDto> GetOrganizationValuationHistoryAsync(
        int? dayRange = null,
        string? itemType = null,
        string? valuationType = null,
        string sortBy = "date-desc",
        CancellationToken cancellationToken = default)
    {
        // The inner join drops valuations whose rolling stock is missing or soft-deleted.
        var organizationId = _currentUser.OrganizationId;

        // Get all valuation history records with rolling stock details
        var query = from v in _context.Set<ValuationHistory>()
                   join rs in _context.RollingStocks on v.RollingStockId equals rs.Id
                   where v.OrganizationId == organizationId && rs.DeletedAt == null
                   select new { v, rs };

        // Apply date range filter
        if (dayRange.HasValue && dayRange.Value > 0)
        {
            // A null, zero or negative dayRange applies no date filter.
            var cutoffDate = DateTime.UtcNow.AddDays(-dayRange.Value);
            query = query.Where(x => x.v.ValuationDate >= cutoffDate);
        }

        // Apply item type filter
        if (!string.IsNullOrEmpty(itemType) && itemType != "all")
        {
            // Empty strings and "all" disable this filter; any other value must equal the enum
            // name exactly.
            query = query.Where(x => x.rs.Type.ToString() == itemType);
        }

        // Apply valuation type filter
        if (!string.IsNullOrEmpty(valuationType) && valuationType != "all")
        {
            query = query.Where(x => x.v.Method.ToString() == valuationType);
        }

        // Sorting and all statistics run in memory on these records, so they reflect the filters
        // applied above.
        var records = await query.ToListAsync(cancellationToken);

        // Apply sorting
        var sortedRecords = sortBy switch
        {
            "date-asc" => records.OrderBy(x => x.v.ValuationDate),
            "value-desc" => records.OrderByDescending(x => x.v.EstimatedValue),
            "value-asc" => records.OrderBy(x => x.v.EstimatedValue),
            _ => records.OrderByDescending(x => x.v.ValuationDate) // Default: date-desc
        };

        var totalRecords = records.Count;
        var averageValue = records.Any() ? records.Average(x => x.v.EstimatedValue) : 0;
        // Average and highest consider every record, but TotalValue sums only each item's latest
        // filtered valuation. An item valued at 100 and then 120 contributes 120, not 220.
        var highestValue = records.Any() ? records.Max(x => x.v.EstimatedValue) : 0;

        // Calculate total value using latest valuation for each item
        var totalValue = records
            .GroupBy(x => x.rs.Id)
            .Select(g => g.OrderByDescending(x => x.v.ValuationDate).First())
            .Sum(x => x.v.EstimatedValue);

        var historyRecords = new List<ValuationHistoryRecordDto>();

        foreach (var item in sortedRecords)
        {
            // The earlier valuation is searched across all filtered records, so it is the previous
            // one inside the filter window, not necessarily overall. Only strictly earlier dates
            // count, and an item's first record gets null.
            var previousRecord = records
                .Where(r => r.rs.Id == item.rs.Id && r.v.ValuationDate < item.v.ValuationDate)
                .OrderByDescending(r => r.v.ValuationDate)
                .FirstOrDefault();

            // Trim removes the edge spaces left when a name part is empty; spaces between parts
            // remain. A missing confidence score is reported as 85.
            var recordDto = new ValuationHistoryRecordDto
            {
                Id = item.v.Id,
                RollingStockId = item.rs.Id,
                ItemName = $"{item.rs.Manufacturer} {item.rs.ReportingMark} {item.rs.RoadNumber}".Trim(),
                Category = item.rs.Type.ToString(),
                Manufacturer = item.rs.Manufacturer ?? "Unknown",
                EstimatedValue = item.v.EstimatedValue,
                PreviousValue = previousRecord?.v.EstimatedValue,
                ValuationType = item.v.Method.ToString(),
                ConfidenceScore = item.v.ConfidenceScore ?? 85,
                ValuationDate = item.v.ValuationDate,
                Source = item.v.Source.ToString(),
                Notes = item.v.Notes
            };

            historyRecords.Add(recordDto);
        }

        // Get market comparables (simplified)
        var marketComparables = new List<MarketComparableDto>();

        // MarketComparables is always returned as an empty list.
        return new OrganizationValuationHistoryDto
        {
            TotalValuations = totalRecords,
            AverageValue = averageValue,
            HighestValue = highestValue,
            TotalValue = totalValue,
            Records = historyRecords,
            MarketComparables = marketComparables
        };
    }

    /// <summary>
    /// Derives market-style indicators from the organization's own valuations over a window, one
    /// year by default. A category or scale value of "all" or empty disables that filter.
    /// </summary>
    public async Task<MarketTrendsDto> GetMarketTrendsAsync(
        int? dayRange = null,
        string? category = null,
        string? scale = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Calculate date range for analysis
        var cutoffDate = dayRange.HasValue && dayRange.Value > 0
            ? DateTime.UtcNow.AddDays(-dayRange.Value)
            : DateTime.UtcNow.AddYears(-1);

        // Get all valuation history with rolling stock details
        var query = from v in _context.Set<ValuationHistory>()
                   join rs in _context.RollingStocks on v.RollingStockId equals rs.Id
                   where v.OrganizationId == organizationId
                       && rs.DeletedAt == null
                   select new { v, rs };

        // Apply category filter
        if (!string.IsNullOrEmpty(category) && category != "all")
        {
            query = query.Where(x => x.rs.Type.ToString() == category);
        }

        // Apply scale filter
        if (!string.IsNullOrEmpty(scale) && scale != "all")
        {
            query = query.Where(x => x.rs.Scale == scale);
        }

        // The date cutoff is applied only here, leaving the base query open for the separate
        // year-ago query below.
        var records = await query.Where(x => x.v.ValuationDate >= cutoffDate).ToListAsync(cancellationToken);

        // Calculate YTD growth
        var yearAgoDate = DateTime.UtcNow.AddYears(-1);
        var oldWindowEnd = yearAgoDate.AddMonths(1);
        // The year-ago window covers the month starting one year back. It is read from the base
        // query because a short dayRange would already have excluded it from the records list.
        var oldRecords = await query.Where(x => x.v.ValuationDate <= oldWindowEnd && x.v.ValuationDate >= yearAgoDate).ToListAsync(cancellationToken);
        // The recent month is taken from the windowed records, so with a dayRange under about a
        // month it covers only that shorter span.
        var recentRecords = records.Where(x => x.v.ValuationDate >= DateTime.UtcNow.AddMonths(-1));

        var oldAvg = oldRecords.Any() ? oldRecords.Average(x => x.v.EstimatedValue) : 0;
        var recentAvg = recentRecords.Any() ? recentRecords.Average(x => x.v.EstimatedValue) : 0;
        // Worked example: an old average of 200 and a recent average of 230 give 15. Without old
        // data the growth is 0, which drives every fallback branch below.
        var ytdGrowth = oldAvg > 0 ? ((recentAvg - oldAvg) / oldAvg) * 100 : 0;

        // Generate 12-month chart data
        var chartData = new List<ChartDataPointDto>();
        // Chart bars are scaled against the single highest valuation in the window, with 100 used
        // when there are none.
        var maxValue = records.Any() ? records.Max(x => x.v.EstimatedValue) : 100;

        // Counting down from 11 yields twelve months in order, oldest first, ending with the
        // current month.
        for (int i = 11; i >= 0; i--)
        {
            // Subtracting (day - 1) from the date gives the first of that month; for example the
            // 17th minus 16 days is the 1st.
            var monthStart = DateTime.UtcNow.AddMonths(-i).Date.AddDays(1 - DateTime.UtcNow.AddMonths(-i).Day);
            // monthEnd is the last calendar day of the same month, at midnight.
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);

            var monthRecords = records.Where(x => x.v.ValuationDate >= monthStart && x.v.ValuationDate <= monthEnd);
            // A month without records averages 0 and so draws an empty bar.
            var monthAvg = monthRecords.Any() ? monthRecords.Average(x => x.v.EstimatedValue) : 0;

            // The percentage is truncated to an integer; for example a monthly average of 150
            // against a maximum of 200 gives 75.
            chartData.Add(new ChartDataPointDto
            {
                Label = monthStart.ToString("MMM"),
                Value = monthAvg,
                Percentage = maxValue > 0 ? (int)((monthAvg / maxValue) * 100) : 0,
                Color = "from-sky-500 to-sky-600"
            });
        }

        // Get trending items (most price movement)
        var trendingUp = records
            .GroupBy(x => x.rs.Id)
            .Where(g => g.Count() >= 2)
            .Select(g =>
            {
                // Only items with at least two valuations in the window reach here, and the change
                // is measured from the earliest to the latest of them.
                var items = g.OrderBy(x => x.v.ValuationDate).ToList();
                var first = items.First();
                var last = items.Last();
                var percentChange = first.v.EstimatedValue > 0
                    ? ((last.v.EstimatedValue - first.v.EstimatedValue) / first.v.EstimatedValue) * 100
                    : 0;

                // The name, category and current value come from the item's latest record. The
                // percentage is rounded to one decimal before the positive filter, so rises under
                // 0.05 percent round to 0 and drop out.
                return new TrendingItemDto
                {
                    Id = last.rs.Id,
                    Name = $"{last.rs.Manufacturer} {last.rs.ReportingMark}".Trim(),
                    Category = last.rs.Type.ToString(),
                    Manufacturer = last.rs.Manufacturer ?? "Unknown",
                    PercentChange = Math.Round(percentChange, 1),
                    CurrentValue = last.v.EstimatedValue
                };
            })
            .Where(x => x.PercentChange > 0)
            .OrderByDescending(x => x.PercentChange)
            .Take(5)
            .ToList();

        // This mirrors the rising list for declines, sorted ascending so the steepest drop comes
        // first, again capped at five.
        var trendingDown = records
            .GroupBy(x => x.rs.Id)
            .Where(g => g.Count() >= 2)
            .Select(g =>
            {
                var items = g.OrderBy(x => x.v.ValuationDate).ToList();
                var first = items.First();
                var last = items.Last();
                var percentChange = first.v.EstimatedValue > 0
                    ? ((last.v.EstimatedValue - first.v.EstimatedValue) / first.v.EstimatedValue) * 100
                    : 0;

                return new TrendingItemDto
                {
                    Id = last.rs.Id,
                    Name = $"{last.rs.Manufacturer} {last.rs.ReportingMark}".Trim(),
                    Category = last.rs.Type.ToString(),
                    Manufacturer = last.rs.Manufacturer ?? "Unknown",
                    PercentChange = Math.Round(percentChange, 1),
                    CurrentValue = last.v.EstimatedValue
                };
            })
            .Where(x => x.PercentChange < 0)
            .OrderBy(x => x.PercentChange)
            .Take(5)
            .ToList();

        // Get hot categories
        var categoryGroups = records
            .GroupBy(x => x.rs.Type.ToString())
            .Select(g => new
            {
                Category = g.Key,
                Count = g.Select(x => x.rs.Id).Distinct().Count(),
                AvgValue = g.Sum(x => x.v.EstimatedValue)
            })
            .OrderByDescending(x => x.Count)
            .Take(5)
            .ToList();

        // Counts are distinct items per type, not valuation rows. Bar percentages are relative to
        // the largest group, so the first entry is always 100.
        var maxCategoryCount = categoryGroups.Any() ? categoryGroups.Max(x => x.Count) : 1;
        // Colors are assigned by position; with at most five groups each entry gets its own color.
        var colors = new[] { "bg-brand-primary", "bg-green-500", "bg-purple-500", "bg-amber-500", "bg-red-500" };

        // With positive growth, the figure is scaled from 1.4 times at index 0 down to 1.0 times
        // at index 4; for example 10 becomes 14, 13, 12, 11 and 10. Otherwise a fixed 5 is shown.
        var hotCategories = categoryGroups.Select((c, i) => new HotCategoryDto
        {
            Name = c.Category,
            ListingCount = c.Count,
            Growth = ytdGrowth > 0 ? Math.Round(ytdGrowth * (1m + (0.1m * (4 - i))), 1) : 5m,
            Percentage = (int)((decimal)c.Count / maxCategoryCount * 100),
            BarColor = colors[i % colors.Length]
        }).ToList();

        // Get hot manufacturers
        var mfrGroups = records
            .Where(x => !string.IsNullOrEmpty(x.rs.Manufacturer))
            .GroupBy(x => x.rs.Manufacturer)
            .Select(g => new
            {
                Manufacturer = g.Key,
                Count = g.Select(x => x.rs.Id).Distinct().Count()
            })
            .OrderByDescending(x => x.Count)
            .Take(5)
            .ToList();

        // Manufacturers without a name were filtered out above, which makes the non-null assertion
        // in the Name mapping hold. The growth fallback here is 8 rather than 5.
        var maxMfrCount = mfrGroups.Any() ? mfrGroups.Max(x => x.Count) : 1;

        var hotManufacturers = mfrGroups.Select((m, i) => new HotCategoryDto
        {
            Name = m.Manufacturer!,
            ListingCount = m.Count,
            Growth = ytdGrowth > 0 ? Math.Round(ytdGrowth * (1m + (0.1m * (4 - i))), 1) : 8m,
            Percentage = (int)((decimal)m.Count / maxMfrCount * 100),
            BarColor = colors[i % colors.Length]
        }).ToList();

        // Get recent sales (most recent valuations)
        var recentSales = records
            .OrderByDescending(x => x.v.ValuationDate)
            .Take(10)
            .Select(x => new RecentSaleDto
            {
                ItemName = $"{x.rs.Manufacturer} {x.rs.ReportingMark} {x.rs.RoadNumber}".Trim(),
                Manufacturer = x.rs.Manufacturer ?? "Unknown",
                Condition = x.rs.Condition.ToString(),
                Price = x.v.EstimatedValue,
                Source = x.v.Source.ToString(),
                SaleDate = x.v.ValuationDate
            })
            .ToList();

        // Market indicators
        var supplyIndex = records.Any() ? Math.Min(100, records.Select(x => x.rs.Id).Distinct().Count()) : 0;
        // The supply index is the number of distinct items in the window, capped at 100. Sentiment
        // is "Bullish" above 5 percent growth, "Neutral" from just above 0 up to 5, and "Bearish"
        // otherwise; trend texts show half and a fifth of the growth.
        var marketIndicators = new List<MarketIndicatorDto>
        {
            new MarketIndicatorDto
            {
                Name = "Supply Index",
                Value = supplyIndex.ToString(),
                Trend = ytdGrowth > 0 ? $"+{Math.Round(ytdGrowth / 2, 1)}%" : "Stable",
                Description = "Available inventory vs demand",
                Icon = "fas fa-box",
                Color = "text-primary-400",
                TrendColor = ytdGrowth > 0 ? "text-green-400" : "text-text-secondary"
            },
            new MarketIndicatorDto
            {
                Name = "Price Velocity",
                Value = $"{Math.Abs(Math.Round(ytdGrowth, 1))}%",
                Trend = ytdGrowth > 0 ? $"+{Math.Round(ytdGrowth / 5, 1)}%" : "Stable",
                Description = "Rate of price change",
                Icon = "fas fa-tachometer-alt",
                Color = "text-green-400",
                TrendColor = ytdGrowth > 0 ? "text-green-400" : "text-text-secondary"
            },
            new MarketIndicatorDto
            {
                Name = "Market Sentiment",
                Value = ytdGrowth > 5 ? "Bullish" : ytdGrowth > 0 ? "Neutral" : "Bearish",
                Trend = ytdGrowth > 5 ? "Strong" : "Moderate",
                Description = "Collector confidence level",
                Icon = "fas fa-chart-line",
                Color = "text-amber-400",
                TrendColor = ytdGrowth > 0 ? "text-green-400" : "text-red-400"
            }
        };

        // ActiveListings counts distinct items with a valuation in the window, and AvgDaysToSell
        // is a fixed 14.
        return new MarketTrendsDto
        {
            YtdGrowthPercent = Math.Round(ytdGrowth, 1),
            HotCategoriesCount = hotCategories.Count,
            ActiveListings = records.Select(x => x.rs.Id).Distinct().Count(),
            AvgDaysToSell = 14,
            ChartData = chartData,
            TrendingUp = trendingUp,
            TrendingDown = trendingDown,
            HotCategories = hotCategories,
            HotManufacturers = hotManufacturers,
            MarketIndicators = marketIndicators,
            RecentSales = recentSales
        };
    }
}
