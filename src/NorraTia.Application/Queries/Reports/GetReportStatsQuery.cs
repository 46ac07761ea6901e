/*
 * Builds a statistics snapshot of the non-deleted rolling stock, narrowed by optional scale, type
 * and manufacturer filters, for the reports screen. The handler loads the filtered items into
 * memory once. From that list it derives totals, the average, a 20% insurance uplift, new items
 * this month, type and condition breakdowns, and lists of the top-valued and most recent items. A
 * second database query over the same filtered base fetches items created in the window before the
 * requested range, and that total drives the percentage change, low value and growth figures. An
 * item's value is its CurrentValue, else its PurchasePrice, else zero.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Reports;

public class GetReportStatsQuery : IQuery<ReportStatsDto>
{
    /// <summary>
    /// Sets where the comparison window starts, and also divides the growth rate, so it must not be
    /// zero. The main totals are not limited to this range.
    /// </summary>
    public int DateRangeDays { get; set; } = 365;
    public string? Scale { get; set; }
    /// <summary>
    /// Matched against the text from r.Type.ToString(), so it has to equal that string exactly.
    /// </summary>
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
}

public class GetReportStatsQueryHandler : IQueryHandler<GetReportStatsQuery, ReportStatsDto>
{
    private readonly IApplicationDbContext _context;

    public GetReportStatsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ReportStatsDto> HandleAsync(GetReportStatsQuery query, CancellationToken cancellationToken)
    {
        // Require an organization context
        if (!_context.CurrentTenantId.HasValue)
        {
            // Stops the report with an exception rather than returning empty statistics.
            throw new InvalidOperationException("No organization context");
        }

        var now = DateTime.UtcNow;
        // With the default 365 days, startDate is one year before the current UTC time.
        var startDate = now.AddDays(-query.DateRangeDays);

        // Base query for rolling stock items
        var baseQuery = _context.RollingStocks
            .Where(r => !r.DeletedAt.HasValue);

        // Apply optional filters
        if (!string.IsNullOrEmpty(query.Scale))
            baseQuery = baseQuery.Where(r => r.Scale == query.Scale);

        if (!string.IsNullOrEmpty(query.Type))
            baseQuery = baseQuery.Where(r => r.Type.ToString() == query.Type);

        if (!string.IsNullOrEmpty(query.Manufacturer))
            baseQuery = baseQuery.Where(r => r.Manufacturer == query.Manufacturer);

        // Get all items for calculations
        var allItems = await baseQuery.ToListAsync(cancellationToken);

        // Calculate total value (current value or purchase price)
        var totalValue = allItems.Sum(r => r.CurrentValue ?? r.PurchasePrice ?? 0);
        // Counts the items that passed the filters, with no date limit applied.
        var totalItems = allItems.Count;
        // Is zero when nothing matches, which avoids dividing by zero; a total of 600 over 4 items
        // gives 150.
        var averageValue = totalItems > 0 ? totalValue / totalItems : 0;

        // Calculate insurance value (replacement cost estimate - 120% of market value)
        var insuranceValue = totalValue * 1.2m;

        // Get new items this month
        var thisMonthStart = new DateTime(now.Year, now.Month, 1);
        // The month start is built from UTC now, so the count covers items created since the first
        // day of the current UTC month.
        var newItemsThisMonth = allItems.Count(r => r.CreatedAt >= thisMonthStart);

        // Calculate value change (compare with previous period)
        var previousPeriodStart = startDate.AddDays(-query.DateRangeDays);
        // Like the main query, this window applies the Scale, Type and Manufacturer filters. It
        // covers the DateRangeDays before startDate, e.g. with 365 days, items created between 730
        // and 365 days ago.
        var previousPeriodItems = await baseQuery
            .Where(r => !r.DeletedAt.HasValue &&
                       r.CreatedAt < startDate &&
                       r.CreatedAt >= previousPeriodStart)
            .ToListAsync(cancellationToken);

        // Uses the same value fallback as the main total, so the two totals are comparable.
        var previousTotalValue = previousPeriodItems.Sum(r => r.CurrentValue ?? r.PurchasePrice ?? 0);
        // Gives a percentage, e.g. 1500 now against 1200 before gives 25. It is zero when the
        // earlier window holds no value.
        var valueChange = previousTotalValue > 0 ? ((totalValue - previousTotalValue) / previousTotalValue) * 100 : 0;

        // Breakdown by type
        var categoryBreakdown = allItems
            .GroupBy(r => r.Type.ToString())
            .Select(g => new CategoryStat
            {
                Name = g.Key,
                Count = g.Count(),
                Percentage = totalItems > 0 ? (int)((double)g.Count() / totalItems * 100) : 0
            })
            .OrderByDescending(c => c.Count)
            .ToList();

        // Top valued items
        var topValuedItems = allItems
            .OrderByDescending(r => r.CurrentValue ?? r.PurchasePrice ?? 0)
            .Take(10)
            .Select(r => new ItemStat
            {
                Name = r.RoadName ?? "Unknown",
                Manufacturer = r.Manufacturer ?? "Unknown",
                Value = r.CurrentValue ?? r.PurchasePrice ?? 0,
                AcquiredDate = r.PurchaseDate ?? r.CreatedAt,
                Price = r.PurchasePrice ?? 0
            })
            .ToList();

        // Recent acquisitions
        var recentAcquisitions = allItems
            .Where(r => r.PurchaseDate.HasValue || r.CreatedAt >= thisMonthStart)
            .OrderByDescending(r => r.PurchaseDate ?? r.CreatedAt)
            .Take(10)
            .Select(r => new ItemStat
            {
                Name = r.RoadName ?? "Unknown",
                Manufacturer = r.Manufacturer ?? "Unknown",
                Value = r.CurrentValue ?? r.PurchasePrice ?? 0,
                AcquiredDate = r.PurchaseDate ?? r.CreatedAt,
                Price = r.PurchasePrice ?? 0
            })
            .ToList();

        // Condition summary
        var conditionSummary = allItems
            .GroupBy(r => r.Condition.ToString())
            .Select(g => new ConditionStat
            {
                Name = g.Key,
                Count = g.Count(),
                Percentage = totalItems > 0 ? (int)((double)g.Count() / totalItems * 100) : 0
            })
            .OrderByDescending(c => c.Count)
            .ToList();

        // Calculate peak and low values (over the analysis period)
        var peakValue = totalValue;
        // Takes the smaller of the two totals, or the current total when the earlier window is
        // empty. PeakValue is simply the current total.
        var lowValue = previousTotalValue > 0 ? Math.Min(totalValue, previousTotalValue) : totalValue;

        // Calculate average growth rate (monthly)
        var monthlyGrowthRate = valueChange / query.DateRangeDays * 30;

        // AvgGrowth scales the percentage change to a 30-day month, e.g. 25 over 365 days gives
        // about 2.05.
        return new ReportStatsDto
        {
            TotalValue = totalValue,
            ValueChange = valueChange,
            TotalItems = totalItems,
            NewItemsThisMonth = newItemsThisMonth,
            AverageValue = averageValue,
            InsuranceValue = insuranceValue,
            PeakValue = peakValue,
            LowValue = lowValue,
            AvgGrowth = monthlyGrowthRate,
            CategoryBreakdown = categoryBreakdown,
            TopValuedItems = topValuedItems,
            RecentAcquisitions = recentAcquisitions,
            ConditionSummary = conditionSummary
        };
    }
}

public class ReportStatsDto
{
    public decimal TotalValue { get; set; }
    /// <summary>
    /// Holds a percentage, not an amount.
    /// </summary>
    public decimal ValueChange { get; set; }
    public int TotalItems { get; set; }
    public int NewItemsThisMonth { get; set; }
    public decimal AverageValue { get; set; }
    public decimal InsuranceValue { get; set; }
    public decimal PeakValue { get; set; }
    public decimal LowValue { get; set; }
    public decimal AvgGrowth { get; set; }
    public List<CategoryStat> CategoryBreakdown { get; set; } = new();
    public List<ItemStat> TopValuedItems { get; set; } = new();
    public List<ItemStat> RecentAcquisitions { get; set; } = new();
    public List<ConditionStat> ConditionSummary { get; set; } = new();
}

public class CategoryStat
{
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Truncated toward zero, e.g. 1 of 3 items gives 33, so the shares can add up to less than
    /// 100.
    /// </summary>
    public int Percentage { get; set; }
}

public class ConditionStat
{
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Truncated in the same way as the category percentages.
    /// </summary>
    public int Percentage { get; set; }
}

public class ItemStat
{
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    /// <summary>
    /// Uses the item's current value, falling back to its purchase price, then zero.
    /// </summary>
    public decimal Value { get; set; }
    /// <summary>
    /// Uses the purchase date when there is one, otherwise the record's creation time.
    /// </summary>
    public DateTime AcquiredDate { get; set; }
    public decimal Price { get; set; }
}
