/*
 * Builds per-organization reports on rolling stock, maintenance records and value, and exports the
 * inventory as CSV, JSON or PDF bytes. Each public method reads the organization id from the
 * current-user service, loads that organization's non-deleted rows from TenantDbContext, then
 * computes totals, groupings and top-ten lists in memory with LINQ. Item value follows one
 * fallback chain throughout: current value, else purchase price, else 0. The inventory report and
 * the export ask the subscription service for plan features first and throw
 * UnauthorizedAccessException before touching the data when the feature is absent. The export
 * loads sorted items once and hands them to one of three private generators chosen by format.
 */
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Drawing;
namespace NorraTia.Infrastructure.Services;
/// <summary>
/// Stateless apart from its injected services, so each call recomputes its report from the
/// database.
/// </summary>
public class ReportsService : IReportsService
{
    /// <summary>
    /// Every query in this class still filters on OrganizationId explicitly, alongside DeletedAt ==
    /// null for soft-deleted rows.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Supplies the OrganizationId read at the top of each public method; all queries and plan
    /// checks key on it.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Consulted for plan features before the inventory report and before any export.
    /// </summary>
    private readonly ISubscriptionService _subscriptionService;
    /// <summary>
    /// Written to only by the PDF generator, for its success and failure messages.
    /// </summary>
    private readonly ILogger<ReportsService> _logger;

    public ReportsService(
        TenantDbContext context,
        ICurrentUserService currentUser,
        ISubscriptionService subscriptionService,
        ILogger<ReportsService> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _subscriptionService = subscriptionService;
        _logger = logger;
    }

    /// <summary>
    /// Both dates are optional and independent; passing neither reports the whole collection,
    /// passing one bounds only that side.
    /// </summary>
    public async Task<InventoryReportDto> GetInventoryReportAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Check if the plan includes access to reports
        var planFeatures = await _subscriptionService.GetPlanFeaturesAsync(organizationId, cancellationToken);
        // The plan check runs before any query, so a plan without reports costs no database work.
        if (!planFeatures.CanAccessReports)
        {
            throw new UnauthorizedAccessException("Your subscription plan does not include access to reports. Please upgrade to access this feature.");
        }

        var query = _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null);

        // The range applies to CreatedAt, when the record was entered, not to PurchaseDate, and
        // both ends are inclusive; an endDate carrying a midnight time excludes rows created later
        // that same day.
        if (startDate.HasValue)
            query = query.Where(r => r.CreatedAt >= startDate.Value);
        if (endDate.HasValue)
            query = query.Where(r => r.CreatedAt <= endDate.Value);

        // Materializes the filtered items once; every aggregate below runs in memory on this list.
        var items = await query.ToListAsync(cancellationToken);

        var totalItems = items.Count;
        // Example: A has current 120 and purchase 100, B has no current value and purchase 50, C
        // has neither; total value is 120 + 50 + 0 = 170.
        var totalValue = items.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        // With the same items the purchase total is 100 + 50 + 0 = 150, so unpriced items add
        // nothing here either.
        var totalPurchasePrice = items.Sum(i => i.PurchasePrice ?? 0);
        // The divisor counts items without any price, which pulls the average down; an empty
        // result gives 0 instead of dividing by zero.
        var averageValue = totalItems > 0 ? totalValue / totalItems : 0;

        // Group by type
        var itemsByType = items
            .GroupBy(i => i.Type)
            .ToDictionary(g => g.Key.ToString(), g => g.Count());

        // Group by scale
        var itemsByScale = items
            .GroupBy(i => i.Scale ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.Count());

        // Group by manufacturer (top 10)
        var topManufacturers = items
            .Where(i => !string.IsNullOrEmpty(i.Manufacturer))
            .GroupBy(i => i.Manufacturer)
            .OrderByDescending(g => g.Count())
            .Take(10)
            .ToDictionary(g => g.Key, g => g.Count());

        // Group by condition
        var itemsByCondition = items
            .GroupBy(i => i.Condition)
            .ToDictionary(g => g.Key.ToString(), g => g.Count());

        // Age distribution
        var ageDistribution = new Dictionary<string, int>();
        // Captured once so every item is aged against the same instant.
        var now = DateTime.UtcNow;
        foreach (var item in items.Where(i => i.PurchaseDate.HasValue))
        {
            // Dividing days by 365.25 averages in leap years; 730 days gives about 1.999 years,
            // which lands in "1-2 years". A purchase date in the future gives a negative age and
            // falls into "< 1 year".
            var ageYears = (now - item.PurchaseDate!.Value).TotalDays / 365.25;
            // Each lower bound is inclusive: exactly 2.0 years is "2-5 years" and exactly 10.0 is
            // "10+ years".
            string bucket = ageYears < 1 ? "< 1 year" : 
                           ageYears < 2 ? "1-2 years" : 
                           ageYears < 5 ? "2-5 years" : 
                           ageYears < 10 ? "5-10 years" : "10+ years";
            
            // A bucket key exists only when some item falls in it, so an absent key means a count
            // of zero; items without a purchase date are left out entirely.
            if (!ageDistribution.ContainsKey(bucket))
                ageDistribution[bucket] = 0;
            // Incrementing after the seed above keeps the first item in a bucket at a count of 1.
            ageDistribution[bucket]++;
        }

        // Recent acquisitions (items with purchase date)
        var recentAcquisitions = items
            .Where(i => i.PurchaseDate.HasValue)
            .OrderByDescending(i => i.PurchaseDate)
            .Take(10)
            .Select(i => new RecentAcquisitionDto
            {
                Id = i.Id,
                ReportingMark = i.ReportingMark,
                RoadNumber = i.RoadNumber,
                Type = i.Type.ToString(),
                PurchaseDate = i.PurchaseDate!.Value,
                PurchasePrice = i.PurchasePrice ?? 0
            })
            .ToList();

        // Most valuable items
        var mostValuableItems = items
            .OrderByDescending(i => i.CurrentValue ?? i.PurchasePrice ?? 0)
            .Take(10)
            .Select(i =>
            {
                // The same fallback as the totals, so ranking and displayed value agree; an item
                // lacking a current value shows its purchase price here.
                var currentVal = i.CurrentValue ?? i.PurchasePrice ?? 0;
                // A missing purchase price becomes 0, which selects the 0% branch below instead of
                // dividing by zero.
                var purchaseVal = i.PurchasePrice ?? 0;
                // Example: current 150 and purchase 100 give (150 - 100) / 100 * 100 = 50%; an
                // item with no current value compares its purchase price with itself and shows 0%.
                return new ValuableItemDto
                {
                    Id = i.Id,
                    ReportingMark = i.ReportingMark,
                    RoadNumber = i.RoadNumber,
                    Type = i.Type.ToString(),
                    CurrentValue = currentVal,
                    PurchasePrice = purchaseVal,
                    AppreciationPercent = purchaseVal > 0 
                        ? ((currentVal - purchaseVal) / purchaseVal) * 100 
                        : 0
                };
            })
            .ToList();

        // With the earlier example, AppreciationAmount is 170 - 150 = 20 and AppreciationPercent
        // is 20 / 150 * 100, about 13.33; a zero purchase total reports 0%.
        return new InventoryReportDto
        {
            GeneratedAt = DateTime.UtcNow,
            OrganizationId = organizationId,
            StartDate = startDate,
            EndDate = endDate,
            TotalItems = totalItems,
            TotalValue = totalValue,
            TotalPurchasePrice = totalPurchasePrice,
            AverageValue = averageValue,
            AppreciationAmount = totalValue - totalPurchasePrice,
            AppreciationPercent = totalPurchasePrice > 0 
                ? ((totalValue - totalPurchasePrice) / totalPurchasePrice) * 100 
                : 0,
            ItemsByType = itemsByType,
            ItemsByScale = itemsByScale,
            ItemsByCondition = itemsByCondition,
            TopManufacturers = topManufacturers,
            AgeDistribution = ageDistribution,
            RecentAcquisitions = recentAcquisitions,
            MostValuableItems = mostValuableItems
        };
    }

    /// <summary>
    /// Covers every non-deleted maintenance record of the organization, with no date filter on the
    /// totals.
    /// </summary>
    public async Task<MaintenanceReportDto> GetMaintenanceReportAsync(CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // Include loads the linked item so the recent log can show its reporting mark and road
        // number without further queries.
        var maintenanceRecords = await _context.MaintenanceRecords
            .Include(m => m.InventoryItem)
            .Where(m => m.DeletedAt == null && m.OrganizationId == organizationId)
            .ToListAsync(cancellationToken);

        // Counts records, not distinct items, so an item serviced three times counts three times.
        var totalMaintenanceCount = maintenanceRecords.Count;
        // Records without an actual cost count as 0, which also lowers the per-type and overall
        // averages.
        var totalMaintenanceCost = maintenanceRecords.Sum(m => m.ActualCost ?? 0);

        // Get items with recent maintenance (within last 6 months)
        var recentMaintenanceItemIds = maintenanceRecords
            .Where(m => (m.CompletedDate ?? m.CreatedAt) > DateTime.UtcNow.AddMonths(-6))
            .Select(m => m.InventoryItemId)
            .ToHashSet();

        // An item is due when none of its records is dated, by CompletedDate or else CreatedAt,
        // within the last six months; items never maintained always count as due. EF Core sends
        // the local id set into the SQL as a Contains filter, so the count runs in the database.
        var itemsDueForMaintenance = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .Where(r => !recentMaintenanceItemIds.Contains(r.Id))
            .CountAsync(cancellationToken);

        // Recent maintenance (last 10)
        var recentMaintenance = maintenanceRecords
            .OrderByDescending(m => m.CompletedDate ?? m.CreatedAt)
            .Take(10)
            .Select(m => new MaintenanceLogDto
            {
                Id = m.Id,
                RollingStockId = m.InventoryItemId,
                RollingStockName = m.InventoryItem?.ReportingMark + " " + m.InventoryItem?.RoadNumber,
                Date = m.CompletedDate ?? m.CreatedAt,
                Type = m.MaintenanceType,
                Description = m.Description,
                Cost = m.ActualCost,
                PerformedBy = null
            })
            .ToList();

        // Maintenance by type
        var maintenanceByType = maintenanceRecords
            .GroupBy(m => m.MaintenanceType)
            .ToDictionary(
                g => g.Key.ToString(),
                g => new MaintenanceTypeSummary
                {
                    Count = g.Count(),
                    TotalCost = g.Sum(m => m.ActualCost ?? 0),
                    AverageCost = g.Average(m => m.ActualCost ?? 0)
                });

        // Monthly cost trend (last 12 months)
        var costTrend = maintenanceRecords
            .Where(m => (m.CompletedDate ?? m.CreatedAt) >= DateTime.UtcNow.AddMonths(-12))
            .GroupBy(m => new { Year = (m.CompletedDate ?? m.CreatedAt).Year, Month = (m.CompletedDate ?? m.CreatedAt).Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(g => new MonthlyMaintenanceCost
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                TotalCost = g.Sum(m => m.ActualCost ?? 0),
                Count = g.Count()
            })
            .ToList();

        // Recent log entries have no PerformedBy, and a missing linked item concatenates to a
        // single space as the name. The twelve-month trend groups by calendar year and month of
        // CompletedDate or CreatedAt in chronological order, omits months without records, and,
        // because its cutoff falls mid-month, can include a partial thirteenth month at the start.
        // Per-type averages never see an empty group, and the overall average guards a zero count.
        return new MaintenanceReportDto
        {
            GeneratedAt = DateTime.UtcNow,
            TotalMaintenanceCount = totalMaintenanceCount,
            TotalMaintenanceCost = totalMaintenanceCost,
            AverageMaintenanceCost = totalMaintenanceCount > 0 
                ? totalMaintenanceCost / totalMaintenanceCount 
                : 0,
            ItemsDueForMaintenance = itemsDueForMaintenance,
            RecentMaintenance = recentMaintenance,
            MaintenanceByType = maintenanceByType,
            CostTrend = costTrend
        };
    }

    /// <summary>
    /// Loads all non-deleted items of the organization; this report applies no date range.
    /// </summary>
    public async Task<ValuationReportDto> GetValuationReportAsync(CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        var items = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Counts every item, priced or not.
        var totalItems = items.Count;
        var totalPurchaseValue = items.Sum(i => i.PurchasePrice ?? 0);
        var totalCurrentValue = items.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        // Positive when current values exceed purchase prices overall, negative for a net loss.
        var totalAppreciation = totalCurrentValue - totalPurchaseValue;
        // Example: purchase total 200 and current total 180 give -20 / 200 * 100 = -10%; a zero
        // purchase total reports 0%.
        var appreciationPercent = totalPurchaseValue > 0 
            ? (totalAppreciation / totalPurchaseValue) * 100 
            : 0;

        // Top appreciating items
        var topAppreciatingItems = items
            .Where(i => i.PurchasePrice > 0 && i.CurrentValue > i.PurchasePrice)
            .OrderByDescending(i => (i.CurrentValue ?? 0) - (i.PurchasePrice ?? 0))
            .Take(10)
            .Select(i => new AppreciatingItemDto
            {
                Id = i.Id,
                ReportingMark = i.ReportingMark,
                RoadNumber = i.RoadNumber,
                Type = i.Type.ToString(),
                PurchasePrice = i.PurchasePrice ?? 0,
                CurrentValue = i.CurrentValue ?? 0,
                AppreciationAmount = (i.CurrentValue ?? 0) - (i.PurchasePrice ?? 0),
                AppreciationPercent = i.PurchasePrice > 0 
                    ? (((i.CurrentValue ?? 0) - i.PurchasePrice.Value) / i.PurchasePrice.Value) * 100 
                    : 0
            })
            .ToList();

        // Top depreciating items
        var topDepreciatingItems = items
            .Where(i => i.PurchasePrice > 0 && i.CurrentValue < i.PurchasePrice)
            .OrderBy(i => (i.CurrentValue ?? 0) - (i.PurchasePrice ?? 0))
            .Take(10)
            .Select(i => new AppreciatingItemDto
            {
                Id = i.Id,
                ReportingMark = i.ReportingMark,
                RoadNumber = i.RoadNumber,
                Type = i.Type.ToString(),
                PurchasePrice = i.PurchasePrice ?? 0,
                CurrentValue = i.CurrentValue ?? 0,
                AppreciationAmount = (i.CurrentValue ?? 0) - (i.PurchasePrice ?? 0),
                AppreciationPercent = i.PurchasePrice > 0 
                    ? (((i.CurrentValue ?? 0) - i.PurchasePrice.Value) / i.PurchasePrice.Value) * 100 
                    : 0
            })
            .ToList();

        // Value by type
        var valueByType = items
            .GroupBy(i => i.Type)
            .ToDictionary(
                g => g.Key.ToString(),
                g => new ValueSummary
                {
                    Count = g.Count(),
                    TotalPurchaseValue = g.Sum(i => i.PurchasePrice ?? 0),
                    TotalCurrentValue = g.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0),
                    AverageValue = g.Average(i => i.CurrentValue ?? i.PurchasePrice ?? 0)
                });

        // Value by scale
        var valueByScale = items
            .GroupBy(i => i.Scale ?? "Unknown")
            .ToDictionary(
                g => g.Key,
                g => new ValueSummary
                {
                    Count = g.Count(),
                    TotalPurchaseValue = g.Sum(i => i.PurchasePrice ?? 0),
                    TotalCurrentValue = g.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0),
                    AverageValue = g.Average(i => i.CurrentValue ?? i.PurchasePrice ?? 0)
                });

        // The top lists take only items with a positive purchase price whose current value differs
        // from it; a null current value fails both lifted comparisons, so such items appear in
        // neither. Gains sort by largest amount first and losses ascend by difference, so purchase
        // 100 at current 80 (-20, -20%) precedes one at current 90. Per-type and per-scale Average
        // never meets an empty group, and a null scale is grouped under "Unknown".
        return new ValuationReportDto
        {
            GeneratedAt = DateTime.UtcNow,
            TotalItems = totalItems,
            TotalPurchaseValue = totalPurchaseValue,
            TotalCurrentValue = totalCurrentValue,
            TotalAppreciation = totalAppreciation,
            AppreciationPercent = appreciationPercent,
            TopAppreciatingItems = topAppreciatingItems,
            TopDepreciatingItems = topDepreciatingItems,
            ValueByType = valueByType,
            ValueByScale = valueByScale
        };
    }

    /// <summary>
    /// Gathers headline counts and distributions for a collection dashboard, using four separate
    /// count queries plus one full item load.
    /// </summary>
    public async Task<CollectionSummaryDto> GetCollectionSummaryAsync(CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        // This database count, not the loaded list below, supplies TotalItems and the divisor for
        // the average item value.
        var itemCount = await _context.RollingStocks
            .CountAsync(r => r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);

        var photoCount = await _context.Photos
            .CountAsync(p => p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        var maintenanceCount = await _context.MaintenanceRecords
            .CountAsync(m => m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);

        // Listings match the organization through SellerId and count only the Active status; no
        // DeletedAt condition applies here.
        var activeListings = await _context.MarketplaceListings
            .CountAsync(l => l.SellerId == organizationId && l.Status == ListingStatus.Active, cancellationToken);

        // Loads the same item set again because values and distributions need the rows themselves.
        var items = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var totalValue = items.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        var totalPurchasePrice = items.Sum(i => i.PurchasePrice ?? 0);

        // Type and condition keys are enum names.
        var typeDistribution = items
            .GroupBy(i => i.Type)
            .ToDictionary(g => g.Key.ToString(), g => g.Count());

        // A null scale is reported under "Unknown".
        var scaleDistribution = items
            .GroupBy(i => i.Scale ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.Count());

        // Items with a null or empty era are skipped, so era counts can total less than the item
        // count.
        var eraDistribution = items
            .Where(i => !string.IsNullOrEmpty(i.Era))
            .GroupBy(i => i.Era)
            .ToDictionary(g => g.Key, g => g.Count());

        var conditionDistribution = items
            .GroupBy(i => i.Condition)
            .ToDictionary(g => g.Key.ToString(), g => g.Count());

        // Groups items by the year and month of their purchase in chronological order; months with
        // no purchases are absent. Example: two items bought in the same month at 40 and 60 yield
        // one entry with ItemsAdded 2 and TotalValue 100.
        var collectionGrowth = items
            .Where(i => i.PurchaseDate.HasValue)
            .GroupBy(i => new { Year = i.PurchaseDate!.Value.Year, Month = i.PurchaseDate!.Value.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(g => new CollectionGrowthData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                ItemsAdded = g.Count(),
                TotalValue = g.Sum(i => i.PurchasePrice ?? 0)
            })
            .ToList();

        // AverageItemValue divides the list-based total by the counted items and falls back to 0
        // for an empty collection; LastUpdated is the UTC generation time.
        return new CollectionSummaryDto
        {
            TotalItems = itemCount,
            TotalPhotos = photoCount,
            TotalMaintenanceLogs = maintenanceCount,
            ActiveMarketplaceListings = activeListings,
            TotalValue = totalValue,
            TotalPurchasePrice = totalPurchasePrice,
            AppreciationAmount = totalValue - totalPurchasePrice,
            AppreciationPercent = totalPurchasePrice > 0 
                ? ((totalValue - totalPurchasePrice) / totalPurchasePrice) * 100 
                : 0,
            AverageItemValue = itemCount > 0 ? totalValue / itemCount : 0,
            TypeDistribution = typeDistribution,
            ScaleDistribution = scaleDistribution,
            EraDistribution = eraDistribution,
            ConditionDistribution = conditionDistribution,
            CollectionGrowth = collectionGrowth,
            LastUpdated = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Export requires the CanExportData feature, checked before the data is read.
    /// </summary>
    public async Task<byte[]> ExportInventoryReportAsync(
        ExportFormat format,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUser.OrganizationId;

        var planFeatures = await _subscriptionService.GetPlanFeaturesAsync(organizationId, cancellationToken);
        if (!planFeatures.CanExportData)
        {
            throw new UnauthorizedAccessException("Your subscription plan does not include data export. Please upgrade to export your data.");
        }

        // Sorting by reporting mark, then road number, gives all three formats the same row order.
        var items = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .OrderBy(r => r.ReportingMark)
            .ThenBy(r => r.RoadNumber)
            .ToListAsync(cancellationToken);

        // Any ExportFormat value without a generator throws NotSupportedException rather than
        // returning empty bytes.
        return format switch
        {
            ExportFormat.Csv => GenerateCsvReport(items),
            ExportFormat.Json => GenerateJsonReport(items),
            ExportFormat.Pdf => GeneratePdfReport(items),
            _ => throw new NotSupportedException($"Export format {format} is not supported")
        };
    }

    /// <summary>
    /// Writes a fixed twelve-column header, then one line per item in the same column order.
    /// </summary>
    private byte[] GenerateCsvReport(List<RollingStock> items)
    {
        var sb = new System.Text.StringBuilder();
        
        // Header
        sb.AppendLine("Reporting Mark,Road Number,Road Name,Type,Scale,Manufacturer,Model,Condition,Purchase Price,Current Value,Purchase Date,Notes");
        
        // Data rows
        foreach (var item in items)
        {
            // Text fields are wrapped in quotes with embedded quotes doubled, so commas and line
            // breaks stay inside their field; a note reading say "hi" becomes "say ""hi""". Prices
            // and date are unquoted, and a null price or date leaves an empty field.
            sb.AppendLine($"\"{EscapeCsv(item.ReportingMark)}\",\"{EscapeCsv(item.RoadNumber)}\",\"{EscapeCsv(item.RoadName)}\",\"{item.Type}\",\"{EscapeCsv(item.Scale)}\",\"{EscapeCsv(item.Manufacturer)}\",\"{EscapeCsv(item.ModelNumber)}\",\"{item.Condition}\",{item.PurchasePrice},{item.CurrentValue},{item.PurchaseDate:yyyy-MM-dd},\"{EscapeCsv(item.Notes)}\"");
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the file starts directly with the
        // header text.
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Null passes through and interpolates as empty text, giving a quoted empty field.
    /// </summary>
    private static string? EscapeCsv(string? value) => value?.Replace("\"", "\"\"");

    /// <summary>
    /// The anonymous projection fixes which fields leave the system and turns Type and Condition
    /// into their names rather than numbers.
    /// </summary>
    private byte[] GenerateJsonReport(List<RollingStock> items)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(
            items.Select(i => new
            {
                i.Id,
                i.ReportingMark,
                i.RoadNumber,
                i.RoadName,
                Type = i.Type.ToString(),
                i.Scale,
                i.Manufacturer,
                i.ModelNumber,
                Condition = i.Condition.ToString(),
                i.PurchasePrice,
                i.CurrentValue,
                i.PurchaseDate,
                i.Notes,
                i.CreatedAt,
                i.UpdatedAt
            }),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        // Default serializer options keep the PascalCase property names and write missing values
        // as null.
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    /// <summary>
    /// Lays out a title, a generated-at line and an eight-column table starting on the first page;
    /// any exception is logged and rethrown.
    /// </summary>
    private byte[] GeneratePdfReport(List<RollingStock> items)
    {
        try
        {
            // The using declaration disposes the document when the method returns, after the bytes
            // have been copied out.
            using var document = new PdfDocument();
            var page = document.Pages.Add();
            var graphics = page.Graphics;
            
            // Fonts
            var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 20, PdfFontStyle.Bold);
            // The bold table-header font is applied to the header row below.
            var tableHeaderFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
            // The body font serves both the subtitle and every data row.
            var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

            // Header
            graphics.DrawString("Inventory Report", headerFont, PdfBrushes.Black, new PointF(20, 20));
            
            // Subtitle
            var generatedInfo = $"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC | Total Items: {items.Count}";
            // The timestamp is UTC, matching the label printed after it.
            graphics.DrawString(generatedInfo, bodyFont, PdfBrushes.Gray, new PointF(20, 50));
            
            // Create grid
            var grid = new PdfGrid();
            // The widths below total 470 points; the grid is drawn from x 20 with the page's
            // client width less 40 as its bound.
            grid.Columns.Add(8); // 8 columns for inventory data
            
            // Set column widths
            grid.Columns[0].Width = 50; // Reporting Mark
            grid.Columns[1].Width = 50; // Road Number
            grid.Columns[2].Width = 80; // Road Name
            grid.Columns[3].Width = 60; // Type
            grid.Columns[4].Width = 40; // Scale
            grid.Columns[5].Width = 70; // Manufacturer
            grid.Columns[6].Width = 60; // Condition
            grid.Columns[7].Width = 60; // Value
            
            // Add header row
            var headerRow = grid.Headers.Add(1)[0];
            // The header cell indexes must match the data cell indexes set in the loop.
            headerRow.Cells[0].Value = "Reporting Mark";
            headerRow.Cells[1].Value = "Road Number";
            headerRow.Cells[2].Value = "Road Name";
            headerRow.Cells[3].Value = "Type";
            headerRow.Cells[4].Value = "Scale";
            headerRow.Cells[5].Value = "Manufacturer";
            headerRow.Cells[6].Value = "Condition";
            headerRow.Cells[7].Value = "Value";
            
            // Style header
            headerRow.Style.Font = tableHeaderFont;
            // A light gray fill sets the header row apart from the data rows.
            headerRow.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(220, 220, 220));
            
            // Add data rows
            foreach (var item in items)
            {
                // Each item adds exactly one row in the sorted order.
                var row = grid.Rows.Add();
                row.Cells[0].Value = item.ReportingMark ?? "";
                row.Cells[1].Value = item.RoadNumber ?? "";
                row.Cells[2].Value = item.RoadName ?? "";
                row.Cells[3].Value = item.Type.ToString();
                row.Cells[4].Value = item.Scale ?? "";
                row.Cells[5].Value = item.Manufacturer ?? "";
                row.Cells[6].Value = item.Condition.ToString();
                // Shows current value, else purchase price, else "N/A", to two decimals; 12.5
                // prints as "$12.50".
                row.Cells[7].Value = item.CurrentValue.HasValue ? $"${item.CurrentValue.Value:F2}" : (item.PurchasePrice.HasValue ? $"${item.PurchasePrice.Value:F2}" : "N/A");
                
                // The font is set per row because rows are added without a style of their own.
                row.Style.Font = bodyFont;
            }
            
            // Set grid style
            grid.Style.CellPadding = new PdfPaddings(5, 5, 5, 5);
            
            // Draw grid
            grid.Draw(page, new RectangleF(20, 70, page.GetClientSize().Width - 40, 0));
            
            // Save to byte array
            using var stream = new MemoryStream();
            // The document is saved into memory so the caller receives plain bytes.
            document.Save(stream);
            stream.Position = 0;
            
            // The item count is logged as a structured property.
            _logger.LogInformation("Generated PDF report with {ItemCount} items", items.Count);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            // The bare throw rethrows the original exception with its stack trace intact after
            // logging.
            _logger.LogError(ex, "Error generating PDF report");
            throw;
        }
    }
}
