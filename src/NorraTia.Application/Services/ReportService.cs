/*
 * Builds five reports (rolling-stock inventory, valuation, museum exhibits, club membership and
 * marketplace sales) and renders each one as PDF or Excel bytes. For each report, a
 * Generate...ReportAsync method queries the data context or the club service, works out totals and
 * breakdowns in memory, and returns a data object. The matching Pdf and Excel methods call that
 * method first and then lay out the object, so both formats of one report show the same figures.
 * PDF output goes through shared helpers for the header, the footer and one grid per report, and
 * each drawing step advances a running vertical position. Private CSV builders turn the same data
 * objects into UTF-8 text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Graphics;
using Syncfusion.XlsIO;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for generating reports (inventory, valuation, exhibits) in PDF and Excel formats.
/// </summary>
public class ReportService : IReportService
{
    /// <summary>
    /// Source for rolling stock, organisations and marketplace purchases. Each PDF method uses it
    /// twice in sequence: once inside the data method and once for the organisation name.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ReportService> _logger;
    /// <summary>
    /// Club and member lookups for the membership report go through this service rather than
    /// through the context.
    /// </summary>
    private readonly IClubService _clubService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Currency text is formatted with a fixed en-US culture, so "C" always renders as "$1,234.50"
    /// whatever culture the server runs under. Excel cells use an explicit "$#,##0.00" format for
    /// the same reason.
    /// </summary>
    private static readonly System.Globalization.CultureInfo UsCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Only stores the injected services. No query runs until a report method is called.
    /// </summary>
    public ReportService(
        IApplicationDbContext context,
        ILogger<ReportService> logger,
        IClubService clubService,
        ICurrentUserService currentUserService)
    {
        // Assignments have no null checks, so a missing dependency surfaces only when a report
        // method first uses it.
        _context = context;
        _logger = logger;
        _clubService = clubService;
        _currentUserService = currentUserService;
    }

    #region Inventory Report

    /// <summary>
    /// Loads the organisation's rolling stock that is not soft-deleted, together with its location,
    /// narrows it by the optional filter, then computes totals and four breakdowns in memory. The
    /// filters combine with AND and each applies only when set, so an empty filter returns every
    /// live item of the organisation.
    /// </summary>
    public async Task<InventoryReportData> GenerateInventoryReportAsync(
        Guid organizationId,
        InventoryReportFilter? filter = null)
    {
        // A null filter becomes an empty one, so the checks below read its fields without null
        // tests and the returned data always carries a filter object.
        filter ??= new InventoryReportFilter();

        var query = _context.RollingStocks
            .Include(rs => rs.Location)
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null);

        // Apply filters
        if (!string.IsNullOrEmpty(filter.Scale))
            query = query.Where(rs => rs.Scale == filter.Scale);
        
        // Type is compared by its enum name as text, so the filter value has to match the name
        // that ToString produces for the enum member.
        if (!string.IsNullOrEmpty(filter.Type))
            query = query.Where(rs => rs.Type.ToString() == filter.Type);
        
        // Manufacturer uses plain equality, not a substring match.
        if (!string.IsNullOrEmpty(filter.Manufacturer))
            query = query.Where(rs => rs.Manufacturer == filter.Manufacturer);
        
        // Condition works like Type: the entity's enum name is compared with the filter text.
        if (!string.IsNullOrEmpty(filter.Condition))
            query = query.Where(rs => rs.Condition.ToString() == filter.Condition);
        
        // Both value bounds are inclusive. When both are set an item passes only if its current
        // value lies between them, so a minimum above the maximum returns no items.
        if (filter.MinValue.HasValue)
            query = query.Where(rs => rs.CurrentValue >= filter.MinValue.Value);
        
        // The bound is read from the filter inside the expression, so it is the value current when
        // the query runs.
        if (filter.MaxValue.HasValue)
            query = query.Where(rs => rs.CurrentValue <= filter.MaxValue.Value);

        // This order (road name, then road number) is the row order in Items, the PDF grid and the
        // Excel sheet.
        var items = await query
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .ToListAsync();

        // Calculate summary statistics
        var totalValue = items.Sum(i => i.CurrentValue ?? 0);
        // Missing prices count as zero in both totals. With current values 100, 200 and none,
        // TotalValue is 300, and AverageValue below is 300 / 3 = 100, because items without a
        // value still count in the divisor.
        var totalPurchasePrice = items.Sum(i => i.PurchasePrice ?? 0);

        // Group by categories
        var byScale = items
            .GroupBy(i => i.Scale)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key ?? "Unknown",
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // Grouping on the enum itself gives one row per type, and the Category is the enum name.
        // Largest group first.
        var byType = items
            .GroupBy(i => i.Type)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key.ToString(),
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // Only the 10 manufacturers with the most items are kept. LINQ ordering is stable, so ties
        // keep the order in which groups first appear, which follows the road-name ordering of
        // items.
        var byManufacturer = items
            .GroupBy(i => i.Manufacturer)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key ?? "Unknown",
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .Take(10)
            .ToList();

        // Condition breakdown, ordered by count like the others but not cut to ten. Ties keep
        // first-appearance order from the road-name sort.
        var byCondition = items
            .GroupBy(i => i.Condition)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key.ToString(),
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // An empty result gives an AverageValue of 0 instead of dividing by zero. Items is mapped
        // from the already sorted list, so its order is road name, then road number.
        return new InventoryReportData
        {
            OrganizationId = organizationId,
            GeneratedAt = DateTime.UtcNow,
            Filter = filter,
            TotalItems = items.Count,
            TotalValue = totalValue,
            TotalPurchasePrice = totalPurchasePrice,
            AverageValue = items.Count > 0 ? totalValue / items.Count : 0,
            Items = items.Select(MapToInventoryReportItem).ToList(),
            ByScale = byScale,
            ByType = byType,
            ByManufacturer = byManufacturer,
            ByCondition = byCondition
        };
    }

    /// <summary>
    /// Renders the inventory report as a PDF: header, four summary lines, a paginating item grid,
    /// then a footer and page number drawn on every page. Returns the saved document as a byte
    /// array.
    /// </summary>
    public async Task<byte[]> GenerateInventoryReportPdfAsync(
        Guid organizationId,
        InventoryReportFilter? filter = null)
    {
        // Report data is built first. The organisation is read only for the header, and a missing
        // or deleted organisation just omits the organisation line.
        var reportData = await GenerateInventoryReportAsync(organizationId, filter);

        // The document is disposed when the method returns, which is after Save has written it to
        // the stream.
        using var document = new PdfDocument();
        // The first page holds the header, the summary and the start of the item grid.
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // Get organization name for header
        var org = await _context.Organizations
            .Where(o => o.Id == organizationId && o.DeletedAt == null)
            .FirstOrDefaultAsync();

        // Add header
        float yPos = AddReportHeader(graphics, "Inventory Report", org?.Name);

        // Add summary section
        yPos += 20;
        // One regular 10-point font is shared by all four summary lines.
        var summaryFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        
        // With an organisation name the header returns 115. After the 20-point gap this line sits
        // at 135, the next three at 150, 165 and 180, and the grid starts at 210.
        graphics.DrawString(
            $"Total Items: {reportData.TotalItems}",
            summaryFont,
            PdfBrushes.Black,
            new PointF(50, yPos));
        yPos += 15;

        // "C" with the en-US culture gives a dollar sign, thousands separators and two decimals,
        // e.g. 1234.5 becomes "$1,234.50".
        graphics.DrawString(
            $"Total Value: {reportData.TotalValue.ToString("C", UsCulture)}",
            summaryFont,
            PdfBrushes.Black,
            new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString(
            $"Average Value: {reportData.AverageValue.ToString("C", UsCulture)}",
            summaryFont,
            PdfBrushes.Black,
            new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString(
            $"Total Purchase Price: {reportData.TotalPurchasePrice.ToString("C", UsCulture)}",
            summaryFont,
            PdfBrushes.Black,
            new PointF(50, yPos));
        // A 30-point gap separates the summary block from the grid.
        yPos += 30;

        // Create grid for items
        if (reportData.Items.Any())
        {
            // An empty item list draws no grid at all, so the PDF then has one page holding only
            // the header, summary and footer.
            var grid = CreateInventoryGrid(reportData.Items);
            // Paginate with FitPage lets the item grid continue onto new pages of the document
            // instead of being cut at the bottom of the first page.
            var layoutFormat = new PdfLayoutFormat { Layout = PdfLayoutType.Paginate, Break = PdfLayoutBreakType.FitPage };
            // The Paginate layout is used only here. The other reports draw their grids without a
            // layout format.
            grid.Draw(page, new PointF(50, yPos), layoutFormat);
        }

        // Add footer
        var footerText = $"Total Inventory Value: {reportData.TotalValue.ToString("C", UsCulture)}";
        // This loop must run after the grid is drawn. The paginating draw adds pages, so only now
        // is document.Pages.Count final and "Page i of N" correct on every page.
        for (int i = 0; i < document.Pages.Count; i++)
        {
            // Pages are addressed by index so every page, including those the grid added, receives
            // the footer.
            var currentPage = document.Pages[i];
            // The footer line sits 30 points above the bottom of each page's client area.
            float footerY = currentPage.GetClientSize().Height - 30;
            
            // The footer text is the same on every page: the total value of the whole report, not
            // of the rows on that page.
            var footerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
            currentPage.Graphics.DrawString(footerText, footerFont, PdfBrushes.DarkGreen, new PointF(50, footerY));
            
            var pageNumFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
            // i is zero-based, so the first page reads "Page 1 of N".
            var pageText = $"Page {i + 1} of {document.Pages.Count}";
            // The measured width right-aligns the page number so it ends 50 points from the right
            // edge of the client area, whatever the number of digits.
            var textWidth = pageNumFont.MeasureString(pageText).Width;
            // The page number shares the footer's y and sits on the same line as the total text,
            // at the right side.
            currentPage.Graphics.DrawString(
                pageText,
                pageNumFont,
                PdfBrushes.Gray,
                new PointF(currentPage.GetClientSize().Width - textWidth - 50, footerY));
        }

        // The memory stream is local and disposed at the end of the method. ToArray returns a
        // separate copy of the written bytes, so the returned array stays valid.
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the inventory report as a one-sheet xlsx workbook: title, metadata, a header row,
    /// one row per item, a totals row and an autofilter.
    /// </summary>
    public async Task<byte[]> GenerateInventoryReportExcelAsync(
        Guid organizationId,
        InventoryReportFilter? filter = null)
    {
        var reportData = await GenerateInventoryReportAsync(organizationId, filter);

        // The engine owns the workbook and is disposed when the method returns, after SaveAs has
        // written the file to the stream.
        using var excelEngine = new ExcelEngine();
        var application = excelEngine.Excel;
        // Sets the file format that SaveAs writes below.
        application.DefaultVersion = ExcelVersion.Xlsx;

        // A single worksheet is created. This is the only Excel export here without a second
        // summary sheet.
        var workbook = application.Workbooks.Create(1);
        var worksheet = workbook.Worksheets[0];
        // The sheet tab is renamed from its default name.
        worksheet.Name = "Inventory";

        // Add title
        worksheet.Range["A1"].Text = "Inventory Report";
        worksheet.Range["A1"].CellStyle.Font.Bold = true;
        worksheet.Range["A1"].CellStyle.Font.Size = 16;
        worksheet.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        // Add metadata
        worksheet.Range["A2"].Text = $"Generated: {reportData.GeneratedAt:yyyy-MM-dd HH:mm} UTC";
        // The generated line uses the timestamp stored in the report data, so it matches the data
        // rather than the moment of writing.
        worksheet.Range["A2"].CellStyle.Font.Size = 10;
        worksheet.Range["A2"].CellStyle.Font.Color = ExcelKnownColors.Grey_25_percent;

        // The three metadata figures are written as text in A3, C3 and E3, so they are not numbers
        // a formula could use.
        worksheet.Range["A3"].Text = $"Total Items: {reportData.TotalItems}";
        worksheet.Range["C3"].Text = $"Total Value: {reportData.TotalValue.ToString("C", UsCulture)}";
        worksheet.Range["E3"].Text = $"Average Value: {reportData.AverageValue.ToString("C", UsCulture)}";

        // Add headers
        var headers = new[] { "Road Name", "Road Number", "Manufacturer", "Scale", "Type", 
            "Condition", "Purchase Price", "Current Value", "Location" };
        
        for (int i = 0; i < headers.Length; i++)
        {
            // Range[row, column] is 1-based. Headers sit on row 5, leaving rows 1 to 3 for the
            // title and metadata, and data starts at row 6.
            var cell = worksheet.Range[5, i + 1];
            cell.Text = headers[i];
            cell.CellStyle.Font.Bold = true;
            // The same blue (68, 114, 196) fills the header rows of every Excel sheet and PDF grid
            // in this service.
            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(68, 114, 196);
            cell.CellStyle.Font.Color = ExcelKnownColors.White;
        }

        // Add data
        int row = 6;
        // Items arrive already sorted by road name and number. With N items, rows 6 to 5 + N are
        // filled and row ends at 6 + N.
        foreach (var item in reportData.Items)
        {
            // Null text becomes an empty cell rather than being skipped, so every row fills all
            // nine columns.
            worksheet.Range[row, 1].Text = item.RoadName ?? "";
            worksheet.Range[row, 2].Text = item.RoadNumber ?? "";
            worksheet.Range[row, 3].Text = item.Manufacturer ?? "";
            worksheet.Range[row, 4].Text = item.Scale ?? "";
            worksheet.Range[row, 5].Text = item.Type ?? "";
            worksheet.Range[row, 6].Text = item.Condition ?? "";
            // Cell numbers are doubles, so decimal amounts are converted here. Null prices already
            // arrive as 0 from MapToInventoryReportItem.
            worksheet.Range[row, 7].Number = (double)item.PurchasePrice;
            worksheet.Range[row, 7].NumberFormat = "$#,##0.00";
            // Current value goes to column H, the column the second totals formula sums.
            worksheet.Range[row, 8].Number = (double)item.CurrentValue;
            worksheet.Range[row, 8].NumberFormat = "$#,##0.00";
            // LocationName is null for items without a location, so the cell is left as empty
            // text.
            worksheet.Range[row, 9].Text = item.LocationName ?? "";
            // After the last item, row points at the first free row, which becomes the totals row.
            row++;
        }

        // Add totals row
        if (reportData.Items.Any())
        {
            // The "Total:" label sits in the Condition column, directly left of the two price
            // totals.
            worksheet.Range[row, 6].Text = "Total:";
            worksheet.Range[row, 6].CellStyle.Font.Bold = true;
            // The total sums the data rows only, from row 6 to the last item row. With 3 items in
            // rows 6 to 8, this row is 9 and the formula is =SUM(G6:G8). The Any() guard avoids a
            // reversed range such as G6:G5 when there are no items.
            worksheet.Range[row, 7].Formula = $"=SUM(G6:G{row - 1})";
            worksheet.Range[row, 7].CellStyle.Font.Bold = true;
            worksheet.Range[row, 7].NumberFormat = "$#,##0.00";
            // Same rows as the purchase price sum, over column H.
            worksheet.Range[row, 8].Formula = $"=SUM(H6:H{row - 1})";
            worksheet.Range[row, 8].CellStyle.Font.Bold = true;
            worksheet.Range[row, 8].NumberFormat = "$#,##0.00";
        }

        // Auto-fit columns
        worksheet.UsedRange.AutofitColumns();
        
        // Apply filters to header row
        if (reportData.Items.Any())
        {
            // The filter covers the header row 5 down to the last data row and stops above the
            // totals row. Sorting or filtering therefore never moves the totals line.
            worksheet.AutoFilters.FilterRange = worksheet.Range[5, 1, row - 1, headers.Length];
        }

        // The workbook is saved while the engine is still alive. The using declarations dispose
        // the stream and engine only when the method returns.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Turns an entity into a report row. Missing text becomes an empty string and missing prices
    /// become 0. RoadName and LocationName pass through unchanged, so LocationName is null for
    /// items without a location. Type and Condition become enum names. The inventory and valuation
    /// reports both use it.
    /// </summary>
    private InventoryReportItem MapToInventoryReportItem(Domain.Entities.RollingStock rs)
    {
        return new InventoryReportItem
        {
            Id = rs.Id,
            RoadName = rs.RoadName,
            RoadNumber = rs.RoadNumber ?? string.Empty,
            Type = rs.Type.ToString(),
            Scale = rs.Scale ?? string.Empty,
            Manufacturer = rs.Manufacturer ?? string.Empty,
            Model = string.Empty, // Not available in RollingStock entity
            Condition = rs.Condition.ToString(),
            PurchasePrice = rs.PurchasePrice ?? 0,
            CurrentValue = rs.CurrentValue ?? 0,
            AcquiredDate = rs.PurchaseDate,
            Notes = rs.Notes ?? string.Empty,
            LocationName = rs.Location?.Name
        };
    }

    #endregion

    #region Valuation Report

    /// <summary>
    /// Loads live rolling stock for the organisation, without locations, and computes totals,
    /// appreciation, two top-ten lists and a per-type breakdown. The query applies no ordering.
    /// Each list below sets its own.
    /// </summary>
    public async Task<ValuationReportData> GenerateValuationReportAsync(
        Guid organizationId,
        ValuationReportFilter? filter = null)
    {
        // A null filter becomes an empty one, which applies no date bounds and is stored in the
        // result.
        filter ??= new ValuationReportFilter();

        var query = _context.RollingStocks
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null);

        // Apply date filters based on PurchaseDate
        if (filter.StartDate.HasValue)
            query = query.Where(rs => rs.PurchaseDate >= filter.StartDate.Value);
        
        // Both bounds are inclusive and compare against PurchaseDate, so they select by when items
        // were bought, not by when they were valued.
        if (filter.EndDate.HasValue)
            query = query.Where(rs => rs.PurchaseDate <= filter.EndDate.Value);

        // Everything after this line runs in memory on the materialised list.
        var items = await query.ToListAsync();

        // Calculate totals
        var totalCurrentValue = items.Sum(i => i.CurrentValue ?? 0);
        // As in the inventory report, missing prices count as zero in both totals.
        var totalPurchasePrice = items.Sum(i => i.PurchasePrice ?? 0);
        // The difference can be negative when the collection lost value. The PDF then draws the
        // appreciation line in red.
        var totalAppreciation = totalCurrentValue - totalPurchasePrice;
        // The percentage is only computed when something was paid, which avoids division by zero.
        // Paying 400 for stock now worth 500 gives 100 / 400 * 100 = 25.
        var appreciationPercentage = totalPurchasePrice > 0 
            ? (totalAppreciation / totalPurchasePrice) * 100 
            : 0;

        // Get top valued items
        var topValued = items
            .OrderByDescending(i => i.CurrentValue)
            .Take(10)
            .Select(MapToInventoryReportItem)
            .ToList();

        // Get highest appreciation items
        var highestAppreciation = items
            .Where(i => i.PurchasePrice.HasValue && i.CurrentValue.HasValue && i.PurchasePrice.Value > 0)
            .OrderByDescending(i => (i.CurrentValue!.Value - i.PurchasePrice!.Value) / i.PurchasePrice!.Value)
            .Take(10)
            .Select(MapToInventoryReportItem)
            .ToList();

        // Group by category
        var byCategory = items
            .GroupBy(i => i.Type)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key.ToString(),
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Value)
            .ToList();

        // The averages are guarded for an empty result. AveragePurchasePrice, like
        // AverageCurrentValue, divides by every item, including those with no price.
        // TopValuedItems sorts by current value descending, and items without a value sort last.
        // HighestAppreciation ranks by the ratio of gain to price and leaves out items missing
        // either price or with a purchase price of 0.
        return new ValuationReportData
        {
            OrganizationId = organizationId,
            GeneratedAt = DateTime.UtcNow,
            Filter = filter,
            TotalItems = items.Count,
            TotalCurrentValue = totalCurrentValue,
            TotalPurchasePrice = totalPurchasePrice,
            TotalAppreciation = totalAppreciation,
            AppreciationPercentage = appreciationPercentage,
            AverageCurrentValue = items.Count > 0 ? totalCurrentValue / items.Count : 0,
            AveragePurchasePrice = items.Count > 0 ? totalPurchasePrice / items.Count : 0,
            TopValuedItems = topValued,
            HighestAppreciation = highestAppreciation,
            ByCategory = byCategory
        };
    }

    /// <summary>
    /// Renders the valuation report as a PDF: header with an optional period, a five-line summary,
    /// then the top-valued and highest-appreciation grids, followed by a footer on the page drawn
    /// last.
    /// </summary>
    public async Task<byte[]> GenerateValuationReportPdfAsync(
        Guid organizationId,
        ValuationReportFilter? filter = null)
    {
        // The data is built before the document exists, so filter handling and totals match the
        // Excel export exactly.
        var reportData = await GenerateValuationReportAsync(organizationId, filter);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // The organisation is looked up only for the header line. Awaiting each call in turn keeps
        // the shared context to one operation at a time.
        var org = await _context.Organizations
            .Where(o => o.Id == organizationId && o.DeletedAt == null)
            .FirstOrDefaultAsync();

        // The period line appears only when a start or end bound is set. A filter passed as null
        // simply shows no period.
        float yPos = AddReportHeader(graphics, "Valuation Report", org?.Name, filter?.StartDate, filter?.EndDate);

        // This gap separates the header from the summary block.
        yPos += 20;
        // Regular text for most summary lines and bold for the appreciation line.
        var summaryFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        // The bold variant is used only for the appreciation line below.
        var summaryFontBold = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);

        graphics.DrawString($"Total Items: {reportData.TotalItems}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"Total Current Value: {reportData.TotalCurrentValue.ToString("C", UsCulture)}", 
            summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"Total Purchase Price: {reportData.TotalPurchasePrice.ToString("C", UsCulture)}", 
            summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        // A zero appreciation counts as a gain and is drawn in green.
        var appreciationColor = reportData.TotalAppreciation >= 0 ? PdfBrushes.DarkGreen : PdfBrushes.DarkRed;
        // F2 prints the percentage with two decimals, e.g. 25 becomes "25.00%". A collection with
        // no purchase price shows "0.00%" because of the guard in the data method.
        graphics.DrawString(
            $"Total Appreciation: {reportData.TotalAppreciation.ToString("C", UsCulture)} ({reportData.AppreciationPercentage:F2}%)",
            summaryFontBold,
            appreciationColor,
            new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"Average Current Value: {reportData.AverageCurrentValue.ToString("C", UsCulture)}",
            summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        // The wider gap before the first section matches the other reports.
        yPos += 30;

        // Top valued items section
        if (reportData.TopValuedItems.Any())
        {
            // A new section font object is created in each section block.
            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Top Valued Items", sectionFont, PdfBrushes.DarkBlue, new PointF(50, yPos));
            yPos += 20;

            // The false flag builds a five-column grid without the appreciation percentage.
            var topGrid = CreateValuationGrid(reportData.TopValuedItems, false);
            // This grid is drawn without a paginating layout format. Bounds.Bottom of the result
            // is where the next section starts, 20 points lower.
            var topGridResult = topGrid.Draw(page, new PointF(50, yPos));
            yPos = topGridResult.Bounds.Bottom + 20;
        }

        // Highest appreciation section
        if (reportData.HighestAppreciation.Any())
        {
            // A new page is started when less than 200 points remain for the next section. Drawing
            // then restarts 50 points from the top of that page.
            if (yPos > page.GetClientSize().Height - 200)
            {
                // Only this new page is used from here on, so the footer below lands on it rather
                // than on the first page.
                page = document.Pages.Add();
                // The graphics object is replaced so the section title is drawn on the new page.
                graphics = page.Graphics;
                yPos = 50;
            }

            // Same bold 12-point dark-blue section title style as the top-valued section.
            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            // The title uses the y position after any page break, so it is never left alone at the
            // bottom of the previous page.
            graphics.DrawString("Highest Appreciation Items", sectionFont, PdfBrushes.DarkBlue, new PointF(50, yPos));
            yPos += 20;

            // The true flag adds the sixth "Apprc %" column with the per-item percentage.
            var appreciationGrid = CreateValuationGrid(reportData.HighestAppreciation, true);
            // The result of this draw is not kept, since nothing is placed below this grid.
            appreciationGrid.Draw(page, new PointF(50, yPos));
        }

        // Footer
        AddReportFooter(page, $"Total Portfolio Appreciation: {reportData.TotalAppreciation.ToString("C", UsCulture)} ({reportData.AppreciationPercentage:F2}%)");

        // Save writes the finished document, every page included, into memory.
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the valuation report as an xlsx workbook with an item sheet and a summary sheet.
    /// </summary>
    public async Task<byte[]> GenerateValuationReportExcelAsync(
        Guid organizationId,
        ValuationReportFilter? filter = null)
    {
        var reportData = await GenerateValuationReportAsync(organizationId, filter);

        using var excelEngine = new ExcelEngine();
        var application = excelEngine.Excel;
        application.DefaultVersion = ExcelVersion.Xlsx;

        // Creates two sheets: item rows on the first and the summary on the second.
        var workbook = application.Workbooks.Create(2);
        
        // Sheet 1: Items
        var worksheet = workbook.Worksheets[0];
        // The first sheet lists rows with per-item appreciation and percentage change.
        worksheet.Name = "Valuation Data";
        
        // Same title style as the other workbooks: bold, 16 point, dark blue.
        worksheet.Range["A1"].Text = "Valuation Report";
        worksheet.Range["A1"].CellStyle.Font.Bold = true;
        worksheet.Range["A1"].CellStyle.Font.Size = 16;
        worksheet.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        worksheet.Range["A2"].Text = $"Generated: {reportData.GeneratedAt:yyyy-MM-dd HH:mm} UTC";
        worksheet.Range["A2"].CellStyle.Font.Size = 10;
        worksheet.Range["A2"].CellStyle.Font.Color = ExcelKnownColors.Grey_25_percent;

        // Seven columns. The last two are derived per row below rather than read from the data.
        var headers = new[] { "Road Name", "Road Number", "Type", "Purchase Price", "Current Value", "Appreciation", "% Change" };
        for (int i = 0; i < headers.Length; i++)
        {
            // Headers sit on row 4, so data starts at row 5. This sheet has no row 3 metadata.
            var cell = worksheet.Range[4, i + 1];
            cell.Text = headers[i];
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(68, 114, 196);
            cell.CellStyle.Font.Color = ExcelKnownColors.White;
        }

        // With the maximum ten items, rows 5 to 14 are filled.
        int row = 5;
        // Only the top valued items (at most 10) are listed on this sheet, not the whole
        // collection.
        foreach (var item in reportData.TopValuedItems)
        {
            // The list comes sorted by current value, highest first.
            worksheet.Range[row, 1].Text = item.RoadName ?? "";
            worksheet.Range[row, 2].Text = item.RoadNumber ?? "";
            worksheet.Range[row, 3].Text = item.Type ?? "";
            // Prices are already 0 where the entity had none, so the cast never sees a null.
            worksheet.Range[row, 4].Number = (double)item.PurchasePrice;
            worksheet.Range[row, 4].NumberFormat = "$#,##0.00";
            worksheet.Range[row, 5].Number = (double)item.CurrentValue;
            worksheet.Range[row, 5].NumberFormat = "$#,##0.00";
            
            // Appreciation is written for every item, including those with a purchase price of 0,
            // where it equals the current value.
            var appreciation = item.CurrentValue - item.PurchasePrice;
            worksheet.Range[row, 6].Number = (double)appreciation;
            worksheet.Range[row, 6].NumberFormat = "$#,##0.00";
            
            // A purchase price of 0 leaves the percentage cell empty and uncoloured.
            if (item.PurchasePrice > 0)
            {
                // Buying at 80 and now holding at 100 gives (100 - 80) / 80 * 100 = 25.
                var percentChange = (item.CurrentValue - item.PurchasePrice) / item.PurchasePrice * 100;
                worksheet.Range[row, 7].Number = (double)percentChange;
                // The value is already multiplied by 100, so the format appends a literal %
                // instead of scaling again. For example, 25 displays as "25.00%".
                worksheet.Range[row, 7].NumberFormat = "0.00\"%\"";
                
                if (percentChange > 0)
                {
                    // Gains colour the Appreciation and % Change cells green and losses colour
                    // them red. A zero change keeps the default colour, and items with no purchase
                    // price get no percentage.
                    worksheet.Range[row, 6, row, 7].CellStyle.Font.Color = ExcelKnownColors.Dark_green;
                }
                else if (percentChange < 0)
                {
                    // The four-argument Range covers columns 6 to 7 of this one row, so both the
                    // amount and the percentage turn red.
                    worksheet.Range[row, 6, row, 7].CellStyle.Font.Color = ExcelKnownColors.Red;
                }
            }
            
            row++;
        }

        // Column widths are fitted after all rows exist so they account for the longest values.
        worksheet.UsedRange.AutofitColumns();

        // Sheet 2: Summary
        var worksheet2 = workbook.Worksheets[1];
        // The summary sheet repeats the totals already computed in the report data.
        worksheet2.Name = "Summary";
        
        worksheet2.Range["A1"].Text = "Valuation Summary";
        worksheet2.Range["A1"].CellStyle.Font.Bold = true;
        worksheet2.Range["A1"].CellStyle.Font.Size = 16;
        worksheet2.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        // Summary rows start at row 3, leaving row 2 blank under the title.
        int summaryRow = 3;
        // The values are preformatted strings, except the counts, so the summary cells are written
        // as text rather than numbers.
        var summaryItems = new Dictionary<string, object>
        {
            { "Total Items", reportData.TotalItems },
            { "Total Purchase Price", reportData.TotalPurchasePrice.ToString("C", UsCulture) ?? "" },
            { "Total Current Value", reportData.TotalCurrentValue.ToString("C", UsCulture) ?? "" },
            { "Total Appreciation", reportData.TotalAppreciation.ToString("C", UsCulture) ?? "" },
            { "Appreciation %", $"{reportData.AppreciationPercentage:F2}%" },
            { "Average Purchase Price", reportData.AveragePurchasePrice.ToString("C", UsCulture) ?? "" },
            { "Average Current Value", reportData.AverageCurrentValue.ToString("C", UsCulture) ?? "" }
        };

        // Each entry puts a bold label in column A and its text in column B. The seven entries
        // fill rows 3 to 9.
        foreach (var item in summaryItems)
        {
            worksheet2.Range[summaryRow, 1].Text = item.Key;
            worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
            // The boxed count turns into its digits through ToString, so every value on this sheet
            // is text.
            worksheet2.Range[summaryRow, 2].Text = item.Value.ToString();
            summaryRow++;
        }

        // Fits columns A and B to the labels and values just written.
        worksheet2.UsedRange.AutofitColumns();

        // The save happens before the engine is disposed at the end of the method.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    #endregion

    #region Museum Exhibits Report

    /// <summary>
    /// Loads live rolling stock for the organisation with its location, optionally narrowed to
    /// items on display or to matching location names. It then counts display, storage and
    /// unlocated items and breaks them down by location and era. Both filters can apply together.
    /// </summary>
    public async Task<MuseumExhibitsReportData> GenerateMuseumExhibitsReportAsync(
        Guid organizationId,
        MuseumExhibitsReportFilter? filter = null)
    {
        // A null filter becomes an empty one: OnDisplayOnly false and no location name.
        filter ??= new MuseumExhibitsReportFilter();

        // Location is loaded eagerly because the filters, the counts and MapToMuseumExhibitItem
        // all read Location.Type and Location.Name.
        var query = _context.RollingStocks
            .Include(rs => rs.Location)
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null);

        // On-display means the item has a location whose type is MuseumExhibit. Items without a
        // location never pass this filter.
        if (filter.OnDisplayOnly)
            query = query.Where(rs => rs.Location != null && rs.Location.Type == LocationType.MuseumExhibit);

        // This is a substring match on the location name. Items with no location are excluded
        // whenever a name is given.
        if (!string.IsNullOrEmpty(filter.LocationName))
            query = query.Where(rs => rs.Location != null && rs.Location.Name.Contains(filter.LocationName));

        // The counts and breakdowns below run in memory on this one list.
        var items = await query.ToListAsync();

        // These three counts split the items with no overlap, so OnDisplay + InStorage + Unlocated
        // always equals TotalItems. With OnDisplayOnly set, InStorage and Unlocated are always 0.
        var onDisplay = items.Count(i => i.Location != null && i.Location.Type == LocationType.MuseumExhibit);
        // Any location type other than MuseumExhibit counts as storage.
        var inStorage = items.Count(i => i.Location != null && i.Location.Type != LocationType.MuseumExhibit);
        // Items with no location are counted here and appear nowhere in ByLocation.
        var unlocated = items.Count(i => i.Location == null);

        // Groups by location name, not by location identity, so two locations with the same name
        // share one row. The counts sum to TotalItems minus Unlocated.
        var byLocation = items
            .Where(i => i.Location != null)
            .GroupBy(i => i.Location!.Name)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key,
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // Items with a null or empty era are left out of this breakdown. In Items, a null era
        // appears as "Unknown".
        var byEra = items
            .Where(i => !string.IsNullOrEmpty(i.Era))
            .GroupBy(i => i.Era)
            .Select(g => new ReportBreakdown
            {
                Category = g.Key!,
                Count = g.Count(),
                Value = g.Sum(i => i.CurrentValue ?? 0)
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // TotalValue includes every item, whatever its location, with missing values counted as
        // zero. Items keeps the unsorted query order.
        return new MuseumExhibitsReportData
        {
            OrganizationId = organizationId,
            GeneratedAt = DateTime.UtcNow,
            Filter = filter,
            TotalItems = items.Count,
            OnDisplay = onDisplay,
            InStorage = inStorage,
            Unlocated = unlocated,
            TotalValue = items.Sum(i => i.CurrentValue ?? 0),
            Items = items.Select(MapToMuseumExhibitItem).ToList(),
            ByLocation = byLocation,
            ByEra = byEra
        };
    }

    /// <summary>
    /// Renders the museum report as a PDF: header, five summary lines, one exhibit grid and a
    /// footer with the display ratio.
    /// </summary>
    public async Task<byte[]> GenerateMuseumExhibitsReportPdfAsync(
        Guid organizationId,
        MuseumExhibitsReportFilter? filter = null)
    {
        // The data comes first, and the organisation lookup follows on the same context.
        var reportData = await GenerateMuseumExhibitsReportAsync(organizationId, filter);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        var org = await _context.Organizations
            .Where(o => o.Id == organizationId && o.DeletedAt == null)
            .FirstOrDefaultAsync();

        // No period line is passed, since this report's filter has no dates.
        float yPos = AddReportHeader(graphics, "Museum Exhibits Report", org?.Name);

        // This 20-point gap separates the header from the summary, as in the other PDFs.
        yPos += 20;
        var summaryFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);

        // With an organisation name, the header returns 115, so the five summary lines sit at 135
        // to 195 and the section title at 225.
        graphics.DrawString($"Total Items: {reportData.TotalItems}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"On Display: {reportData.OnDisplay}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"In Storage: {reportData.InStorage}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        // Unlocated is shown separately, so the three counts above it add up to the total.
        graphics.DrawString($"Unlocated: {reportData.Unlocated}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"Total Value: {reportData.TotalValue.ToString("C", UsCulture)}", 
            summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        // The wider gap sets off the summary from the exhibit section.
        yPos += 30;

        // Grid of items
        if (reportData.Items.Any())
        {
            // Same section title style as in the valuation and club PDFs.
            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Exhibit Items", sectionFont, PdfBrushes.DarkBlue, new PointF(50, yPos));
            yPos += 20;

            // Rows for items on display get the light blue background set in the grid builder.
            var grid = CreateMuseumExhibitsGrid(reportData.Items);
            // Drawn without a layout format, unlike the inventory grid.
            grid.Draw(page, new PointF(50, yPos));
        }

        // The footer reads, for example, "On Display: 3/8" when 3 of 8 items are on display. It
        // goes on the first page object.
        AddReportFooter(page, $"Total Exhibit Value: {reportData.TotalValue.ToString("C", UsCulture)} | On Display: {reportData.OnDisplay}/{reportData.TotalItems}");

        // The document and stream are disposed when the method returns, after the bytes are copied
        // out.
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the museum report as an xlsx workbook: every exhibit row on the first sheet,
    /// statistics and the location breakdown on the second.
    /// </summary>
    public async Task<byte[]> GenerateMuseumExhibitsReportExcelAsync(
        Guid organizationId,
        MuseumExhibitsReportFilter? filter = null)
    {
        var reportData = await GenerateMuseumExhibitsReportAsync(organizationId, filter);

        using var excelEngine = new ExcelEngine();
        var application = excelEngine.Excel;
        application.DefaultVersion = ExcelVersion.Xlsx;

        // Two sheets: the exhibit rows on the first and the statistics with the location breakdown
        // on the second.
        var workbook = application.Workbooks.Create(2);
        
        // Sheet 1: Exhibits
        var worksheet = workbook.Worksheets[0];
        // The first sheet lists one row per exhibit item.
        worksheet.Name = "Exhibits";
        
        worksheet.Range["A1"].Text = "Museum Exhibits Report";
        worksheet.Range["A1"].CellStyle.Font.Bold = true;
        worksheet.Range["A1"].CellStyle.Font.Size = 16;
        worksheet.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        worksheet.Range["A2"].Text = $"Generated: {reportData.GeneratedAt:yyyy-MM-dd HH:mm} UTC";
        worksheet.Range["A2"].CellStyle.Font.Size = 10;
        worksheet.Range["A2"].CellStyle.Font.Color = ExcelKnownColors.Grey_25_percent;

        var headers = new[] { "Road Name", "Road Number", "Type", "Scale", "Manufacturer", "Era", "Location", "Display Status", "Value" };
        for (int i = 0; i < headers.Length; i++)
        {
            // Headers sit on row 4, so data starts at row 5.
            var cell = worksheet.Range[4, i + 1];
            cell.Text = headers[i];
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(68, 114, 196);
            cell.CellStyle.Font.Color = ExcelKnownColors.White;
        }

        // With N items, rows 5 to 4 + N are filled.
        int row = 5;
        // Items keep the order of the query result, which is not sorted.
        foreach (var item in reportData.Items)
        {
            worksheet.Range[row, 1].Text = item.RoadName ?? "";
            worksheet.Range[row, 2].Text = item.RoadNumber ?? "";
            worksheet.Range[row, 3].Text = item.Type ?? "";
            worksheet.Range[row, 4].Text = item.Scale ?? "";
            worksheet.Range[row, 5].Text = item.Manufacturer ?? "";
            worksheet.Range[row, 6].Text = item.Era ?? "";
            worksheet.Range[row, 7].Text = item.LocationName ?? "";
            // IsOnDisplay is false both for stored items and for items with no location. In this
            // column unlocated items also read "In Storage", while the Location column shows
            // "Unlocated".
            worksheet.Range[row, 8].Text = item.IsOnDisplay ? "On Display" : "In Storage";
            // Missing values arrive as 0 from the mapper.
            worksheet.Range[row, 9].Number = (double)item.CurrentValue;
            worksheet.Range[row, 9].NumberFormat = "$#,##0.00";
            
            // Only the Display Status cell gets a fill. The rest of the row keeps the default
            // style.
            if (item.IsOnDisplay)
            {
                // The pale green fill highlights "On Display" cells. Stored and unlocated rows
                // have none.
                worksheet.Range[row, 8].CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(198, 239, 206);
            }
            
            row++;
        }

        // Fits column widths to the finished item rows.
        worksheet.UsedRange.AutofitColumns();

        // Sheet 2: Statistics
        var worksheet2 = workbook.Worksheets[1];
        // The second sheet holds the counts and the per-location table.
        worksheet2.Name = "Statistics";
        
        worksheet2.Range["A1"].Text = "Exhibition Statistics";
        worksheet2.Range["A1"].CellStyle.Font.Bold = true;
        worksheet2.Range["A1"].CellStyle.Font.Size = 16;
        worksheet2.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        // Statistic rows start at 3, leaving row 2 blank.
        int statRow = 3;
        // The display rate multiplies by 100.0 so the division is done in floating point rather
        // than integer division. With 3 of 8 items on display it reads "37.5%". An empty report
        // gives "0.0%".
        var stats = new Dictionary<string, object>
        {
            { "Total Items", reportData.TotalItems },
            { "On Display", reportData.OnDisplay },
            { "In Storage", reportData.InStorage },
            { "Unlocated", reportData.Unlocated },
            { "Total Value", reportData.TotalValue.ToString("C", UsCulture) ?? "" },
            { "Display Rate", $"{(reportData.TotalItems > 0 ? (reportData.OnDisplay * 100.0 / reportData.TotalItems) : 0):F1}%" }
        };

        // Six entries fill rows 3 to 8 and leave statRow at 9.
        foreach (var stat in stats)
        {
            worksheet2.Range[statRow, 1].Text = stat.Key;
            worksheet2.Range[statRow, 1].CellStyle.Font.Bold = true;
            worksheet2.Range[statRow, 2].Text = stat.Value.ToString();
            statRow++;
        }

        // By Location breakdown
        statRow += 2;
        // Two blank rows are skipped, so the section title lands on row 11.
        worksheet2.Range[statRow, 1].Text = "By Location";
        worksheet2.Range[statRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[statRow, 1].CellStyle.Font.Size = 12;
        statRow++;
        
        // Column headers sit on row 12, so location rows start at 13.
        worksheet2.Range[statRow, 1].Text = "Location";
        worksheet2.Range[statRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[statRow, 2].Text = "Count";
        worksheet2.Range[statRow, 2].CellStyle.Font.Bold = true;
        statRow++;

        // Locations come ordered by item count, largest first. Unlocated items have no row here.
        foreach (var loc in reportData.ByLocation)
        {
            worksheet2.Range[statRow, 1].Text = loc.Category;
            // The count is written as a number, so it can be summed in the sheet.
            worksheet2.Range[statRow, 2].Number = loc.Count;
            statRow++;
        }

        // Autofit runs last so it sees the location names as well as the statistics.
        worksheet2.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds an exhibit row from an entity. A missing era becomes "Unknown" and a missing location
    /// becomes "Unlocated". IsOnDisplay is true only for a location of type MuseumExhibit, and the
    /// entity's notes become the description.
    /// </summary>
    private MuseumExhibitItem MapToMuseumExhibitItem(Domain.Entities.RollingStock rs)
    {
        return new MuseumExhibitItem
        {
            Id = rs.Id,
            RoadName = rs.RoadName,
            RoadNumber = rs.RoadNumber ?? string.Empty,
            Type = rs.Type.ToString(),
            Scale = rs.Scale ?? string.Empty,
            Manufacturer = rs.Manufacturer ?? string.Empty,
            Era = rs.Era ?? "Unknown",
            LocationName = rs.Location?.Name ?? "Unlocated",
            IsOnDisplay = rs.Location?.Type == LocationType.MuseumExhibit,
            CurrentValue = rs.CurrentValue ?? 0,
            Description = rs.Notes ?? string.Empty
        };
    }

    #endregion

    #region Club Membership Report

    /// <summary>
    /// Builds the membership report from the club service: status counts over all members, plus a
    /// role breakdown, recent joins and top contributors drawn only from active members. Throws
    /// InvalidOperationException when the club cannot be loaded.
    /// </summary>
    public async Task<ClubMembershipReportData> GenerateClubMembershipReportAsync(Guid clubId)
    {
        // Get club
        var clubResult = await _clubService.GetClubAsync(clubId);
        // A failed lookup or a missing club is turned into an exception, so every export of a
        // missing club throws before any document is built.
        if (!clubResult.IsSuccess || clubResult.Value == null)
        {
            // The exception propagates out of every PDF and Excel export of this report, so no
            // partial file is produced.
            throw new InvalidOperationException($"Club {clubId} not found");
        }

        // Past the check, the club is known to be non-null. Only its name is used below.
        var club = clubResult.Value;

        // Get all members
        var members = await _clubService.GetMembersAsync(clubId);
        // The members are materialised once, because the counts and lists below enumerate them
        // several times.
        var membersList = members.ToList();

        // Calculate statistics
        var activeMembers = membersList.Count(m => m.Status == MemberStatus.Active);
        // Each status is counted on its own. Members in any other status appear only in
        // TotalMembers.
        var pendingMembers = membersList.Count(m => m.Status == MemberStatus.Pending);
        // Suspended members still appear in the full member list and its exports.
        var suspendedMembers = membersList.Count(m => m.Status == MemberStatus.Suspended);

        // Group by role
        var byRole = membersList
            .Where(m => m.Status == MemberStatus.Active)
            .GroupBy(m => m.Role.ToString())
            .Select(g => new ReportBreakdown
            {
                Category = g.Key,
                Count = g.Count(),
                Value = 0
            })
            .OrderByDescending(b => b.Count)
            .ToList();

        // Recent joins (last 10)
        var recentJoins = membersList
            .Where(m => m.Status == MemberStatus.Active)
            .OrderByDescending(m => m.JoinedAt)
            .Take(10)
            .Select(m => new ClubMemberItem
            {
                UserId = m.UserId,
                UserName = m.User?.UserName ?? "Unknown",
                Role = m.Role.ToString(),
                JoinedAt = m.JoinedAt,
                PostCount = m.PostCount,
                LastActivityAt = m.LastActivityAt
            })
            .ToList();

        // Top contributors (by post count)
        var topContributors = membersList
            .Where(m => m.Status == MemberStatus.Active)
            .OrderByDescending(m => m.PostCount)
            .Take(10)
            .Select(m => new ClubMemberItem
            {
                UserId = m.UserId,
                UserName = m.User?.UserName ?? "Unknown",
                Role = m.Role.ToString(),
                JoinedAt = m.JoinedAt,
                PostCount = m.PostCount,
                LastActivityAt = m.LastActivityAt
            })
            .ToList();

        // Members lists every member whatever the status, in the order the service returned them.
        // A member without a loaded user shows "Unknown". ByRole, RecentJoins and TopContributors
        // hold active members only, and the two top lists keep at most ten each.
        return new ClubMembershipReportData
        {
            ClubId = clubId,
            ClubName = club.Name,
            GeneratedAt = DateTime.UtcNow,
            TotalMembers = membersList.Count,
            ActiveMembers = activeMembers,
            PendingMembers = pendingMembers,
            SuspendedMembers = suspendedMembers,
            Members = membersList.Select(m => new ClubMemberItem
            {
                UserId = m.UserId,
                UserName = m.User?.UserName ?? "Unknown",
                Role = m.Role.ToString(),
                JoinedAt = m.JoinedAt,
                PostCount = m.PostCount,
                LastActivityAt = m.LastActivityAt
            }).ToList(),
            ByRole = byRole,
            RecentJoins = recentJoins,
            TopContributors = topContributors
        };
    }

    /// <summary>
    /// Renders the membership report as a PDF: header with the club name, four status lines, then
    /// the top-contributor and recent-member grids, followed by a footer.
    /// </summary>
    public async Task<byte[]> GenerateClubMembershipReportPdfAsync(Guid clubId)
    {
        // A missing club throws here, before any document is created.
        var reportData = await GenerateClubMembershipReportAsync(clubId);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // The club name fills the header's organisation line. No period line is drawn.
        float textY = AddReportHeader(graphics, "Club Membership Report", reportData.ClubName);

        textY += 20;
        var summaryFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var summaryFontBold = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);

        // Only the total uses bold. The status lines below are coloured green, orange and red.
        graphics.DrawString($"Total Members: {reportData.TotalMembers}", summaryFontBold, PdfBrushes.Black, new PointF(50, textY));
        textY += 15;

        // Active, pending and suspended counts are drawn in that order, each 15 points below the
        // last.
        graphics.DrawString($"Active Members: {reportData.ActiveMembers}", summaryFont, PdfBrushes.DarkGreen, new PointF(50, textY));
        textY += 15;

        graphics.DrawString($"Pending Members: {reportData.PendingMembers}", summaryFont, PdfBrushes.DarkOrange, new PointF(50, textY));
        textY += 15;

        graphics.DrawString($"Suspended Members: {reportData.SuspendedMembers}", summaryFont, PdfBrushes.DarkRed, new PointF(50, textY));
        textY += 30;

        // Top contributors
        if (reportData.TopContributors.Any())
        {
            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Top Contributors", sectionFont, PdfBrushes.DarkBlue, new PointF(50, textY));
            textY += 20;

            // Both sections use the same five-column member grid.
            var contributorsGrid = CreateClubMembershipGrid(reportData.TopContributors);
            // Drawn without a paginating layout. The result's bounds position the next section.
            var topResult = contributorsGrid.Draw(page, new PointF(50, textY));
            // The recent-members section starts 20 points below wherever the contributors grid
            // ended.
            textY = topResult.Bounds.Bottom + 20;
        }

        // Recent joins
        if (reportData.RecentJoins.Any())
        {
            // Same page-break rule as the other reports: under 200 points left starts a new page
            // at y = 50.
            if (textY > page.GetClientSize().Height - 200)
            {
                // From here on the recent-members grid and the footer go on this new page.
                page = document.Pages.Add();
                graphics = page.Graphics;
                textY = 50;
            }

            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Recent Members", sectionFont, PdfBrushes.DarkBlue, new PointF(50, textY));
            textY += 20;

            // Recent joins come ordered by join date, newest first.
            var recentGrid = CreateClubMembershipGrid(reportData.RecentJoins);
            // This draw's result is not needed, since only the footer follows.
            recentGrid.Draw(page, new PointF(50, textY));
        }

        // The footer shows the active share, e.g. "Active Members: 12/16".
        AddReportFooter(page, $"Club: {reportData.ClubName} | Active Members: {reportData.ActiveMembers}/{reportData.TotalMembers}");

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the membership report as an xlsx workbook: all members on one sheet, status summary
    /// and top contributors on another.
    /// </summary>
    public async Task<byte[]> GenerateClubMembershipReportExcelAsync(Guid clubId)
    {
        var reportData = await GenerateClubMembershipReportAsync(clubId);

        using var excelEngine = new ExcelEngine();
        var application = excelEngine.Excel;
        application.DefaultVersion = ExcelVersion.Xlsx;

        // Two sheets: all members on the first and the summary with top contributors on the
        // second.
        var workbook = application.Workbooks.Create(2);
        
        // Sheet 1: Members
        var worksheet = workbook.Worksheets[0];
        worksheet.Name = "Members";
        
        // The club name is appended to the title text in A1.
        worksheet.Range["A1"].Text = "Club Membership Report - " + reportData.ClubName;
        worksheet.Range["A1"].CellStyle.Font.Bold = true;
        worksheet.Range["A1"].CellStyle.Font.Size = 16;
        worksheet.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        worksheet.Range["A2"].Text = $"Generated: {reportData.GeneratedAt:yyyy-MM-dd HH:mm} UTC";
        worksheet.Range["A2"].CellStyle.Font.Size = 10;
        worksheet.Range["A2"].CellStyle.Font.Color = ExcelKnownColors.Grey_25_percent;

        // Five columns, A to E.
        var headers = new[] { "User Name", "Role", "Joined Date", "Post Count", "Last Activity" };
        for (int i = 0; i < headers.Length; i++)
        {
            // Headers sit on row 4, so member rows start at 5.
            var cell = worksheet.Range[4, i + 1];
            cell.Text = headers[i];
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(68, 114, 196);
            cell.CellStyle.Font.Color = ExcelKnownColors.White;
        }

        int row = 5;
        // Every member is listed, including pending and suspended ones.
        foreach (var member in reportData.Members)
        {
            // UserName is already "Unknown" when no user was loaded.
            worksheet.Range[row, 1].Text = member.UserName ?? "";
            worksheet.Range[row, 2].Text = member.Role ?? "";
            // Dates are written as real date cells with a display format, so they sort and filter
            // as dates. Text would not.
            worksheet.Range[row, 3].DateTime = member.JoinedAt;
            worksheet.Range[row, 3].NumberFormat = "yyyy-mm-dd";
            // Post counts are numbers, so the column can be summed or sorted numerically.
            worksheet.Range[row, 4].Number = member.PostCount;
            
            // Only members with recorded activity get a date cell.
            if (member.LastActivityAt.HasValue)
            {
                worksheet.Range[row, 5].DateTime = member.LastActivityAt.Value;
                worksheet.Range[row, 5].NumberFormat = "yyyy-mm-dd";
            }
            else
            {
                // A member with no recorded activity gets the text "Never" in place of a date.
                worksheet.Range[row, 5].Text = "Never";
            }
            
            // Advances to the next free row after all five cells are filled.
            row++;
        }

        worksheet.UsedRange.AutofitColumns();

        // Sheet 2: Summary
        var worksheet2 = workbook.Worksheets[1];
        worksheet2.Name = "Summary";
        
        worksheet2.Range["A1"].Text = "Membership Summary";
        worksheet2.Range["A1"].CellStyle.Font.Bold = true;
        worksheet2.Range["A1"].CellStyle.Font.Size = 16;
        worksheet2.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        int summaryRow = 3;
        // The active rate uses floating-point division, so 12 active of 16 members reads "75.0%".
        // No members gives "0.0%".
        var summaryItems = new Dictionary<string, object>
        {
            { "Total Members", reportData.TotalMembers },
            { "Active Members", reportData.ActiveMembers },
            { "Pending Members", reportData.PendingMembers },
            { "Suspended Members", reportData.SuspendedMembers },
            { "Active Rate", $"{(reportData.TotalMembers > 0 ? (reportData.ActiveMembers * 100.0 / reportData.TotalMembers) : 0):F1}%" }
        };

        // Five entries fill rows 3 to 7 and leave summaryRow at 8.
        foreach (var item in summaryItems)
        {
            worksheet2.Range[summaryRow, 1].Text = item.Key;
            worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
            worksheet2.Range[summaryRow, 2].Text = item.Value.ToString();
            summaryRow++;
        }

        // Top Contributors
        summaryRow += 2;
        // After two blank rows, the section title is on row 10, its column headers on 11 and
        // contributors from row 12.
        worksheet2.Range[summaryRow, 1].Text = "Top Contributors";
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Size = 12;
        summaryRow++;
        
        worksheet2.Range[summaryRow, 1].Text = "User Name";
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[summaryRow, 2].Text = "Post Count";
        worksheet2.Range[summaryRow, 2].CellStyle.Font.Bold = true;
        summaryRow++;

        // TopContributors already holds at most 10 entries, so Take(10) keeps all of them.
        foreach (var contributor in reportData.TopContributors.Take(10))
        {
            // Contributors are already ordered by post count, highest first.
            worksheet2.Range[summaryRow, 1].Text = contributor.UserName;
            worksheet2.Range[summaryRow, 2].Number = contributor.PostCount;
            summaryRow++;
        }

        // Autofit covers both the summary block and the contributor table.
        worksheet2.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    #endregion

    #region Marketplace Sales Report

    /// <summary>
    /// Loads marketplace purchases whose listing belongs to the organisation, optionally bounded by
    /// purchase time. It then computes revenue, an average, the ten largest sales and a per-month
    /// breakdown.
    /// </summary>
    public async Task<MarketplaceSalesReportData> GenerateMarketplaceSalesReportAsync(
        Guid organizationId,
        MarketplaceSalesReportFilter? filter = null)
    {
        // A null filter becomes an empty one, so no date bounds apply and the result still carries
        // a filter.
        filter ??= new MarketplaceSalesReportFilter();

        // The listing is included because it carries both the organisation used for scoping and
        // the title shown for each sale.
        var query = _context.MarketplacePurchases
            .Include(p => p.Listing)
            .Where(p => p.Listing.OrganizationId == organizationId);

        // Apply date filters based on CreatedAt
        if (filter.StartDate.HasValue)
            query = query.Where(p => p.CreatedAt >= filter.StartDate.Value);
        
        // Both bounds are inclusive and compare against the purchase's CreatedAt timestamp.
        if (filter.EndDate.HasValue)
            query = query.Where(p => p.CreatedAt <= filter.EndDate.Value);

        // All totals and groupings below are computed in memory.
        var purchases = await query.ToListAsync();

        // Each purchase counts as one sale, whatever its amount.
        var totalSales = purchases.Count;
        // Amounts are stored in whole cents and divided by the decimal 100m, so the result stays
        // an exact decimal. For example, 12345 cents becomes 123.45.
        var totalRevenue = purchases.Sum(p => p.TotalAmountCents / 100m);
        // The average is guarded for an empty range. For example, 3 sales totalling 150.00 average
        // 50.00.
        var averageSalePrice = totalSales > 0 ? totalRevenue / totalSales : 0;

        // Get top sales
        var topSales = purchases
            .OrderByDescending(p => p.TotalAmountCents)
            .Take(10)
            .Select(p => new MarketplaceSaleItem
            {
                ListingId = p.ListingId,
                ItemName = p.Listing.Title,
                SalePrice = p.TotalAmountCents / 100m,
                SaleDate = p.CreatedAt,
                BuyerName = "Anonymous"
            })
            .ToList();

        // Group by month
        var salesByMonth = purchases
            .GroupBy(p => new { p.CreatedAt.Year, p.CreatedAt.Month })
            .Select(g => new ReportBreakdown
            {
                Category = $"{g.Key.Year}-{g.Key.Month:D2}",
                Count = g.Count(),
                Value = g.Sum(p => p.TotalAmountCents / 100m)
            })
            .OrderBy(b => b.Category)
            .ToList();

        // TopSales is ordered by amount, largest first, and every entry's buyer reads "Anonymous".
        // SalesByMonth sorts its "year-MM" keys as text. The month is zero-padded, so for
        // four-digit years this order is chronological.
        return new MarketplaceSalesReportData
        {
            OrganizationId = organizationId,
            GeneratedAt = DateTime.UtcNow,
            Filter = filter,
            TotalSales = totalSales,
            TotalRevenue = totalRevenue,
            AverageSalePrice = averageSalePrice,
            TopSales = topSales,
            SalesByMonth = salesByMonth
        };
    }

    /// <summary>
    /// Renders the sales report as a PDF: header with an optional period, three summary lines, up
    /// to twelve monthly lines and a top-sales grid, followed by a footer.
    /// </summary>
    public async Task<byte[]> GenerateMarketplaceSalesReportPdfAsync(
        Guid organizationId,
        MarketplaceSalesReportFilter? filter = null)
    {
        // The data method runs first, so totals here match the Excel export.
        var reportData = await GenerateMarketplaceSalesReportAsync(organizationId, filter);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        var org = await _context.Organizations
            .Where(o => o.Id == organizationId && o.DeletedAt == null)
            .FirstOrDefaultAsync();

        // The period line shows only when the filter has a start or an end date.
        float yPos = AddReportHeader(graphics, "Marketplace Sales Report", org?.Name, filter?.StartDate, filter?.EndDate);

        yPos += 20;
        var summaryFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var summaryFontBold = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);

        graphics.DrawString($"Total Sales: {reportData.TotalSales}", summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        yPos += 15;

        // Revenue is the one bold, green summary line.
        graphics.DrawString($"Total Revenue: {reportData.TotalRevenue.ToString("C", UsCulture)}", 
            summaryFontBold, PdfBrushes.DarkGreen, new PointF(50, yPos));
        yPos += 15;

        graphics.DrawString($"Average Sale Price: {reportData.AverageSalePrice.ToString("C", UsCulture)}", 
            summaryFont, PdfBrushes.Black, new PointF(50, yPos));
        // The wider gap sets the monthly section apart from the summary.
        yPos += 30;

        // Sales by month
        if (reportData.SalesByMonth.Any())
        {
            // The section exists only when at least one sale fell in the range.
            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Sales by Month", sectionFont, PdfBrushes.DarkBlue, new PointF(50, yPos));
            yPos += 20;

            // A smaller 9-point font keeps the month lines compact.
            var monthFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
            // At most 12 month lines are drawn. Because SalesByMonth is sorted ascending, these
            // are the earliest 12 months in the range. The Excel summary lists every month.
            foreach (var month in reportData.SalesByMonth.Take(12))
            {
                // Each line reads like "year-MM: 4 sales, $200.00", taken from the breakdown's
                // key, count and value.
                graphics.DrawString(
                    $"{month.Category}: {month.Count} sales, {month.Value.ToString("C", UsCulture)}",
                    monthFont,
                    PdfBrushes.Black,
                    new PointF(50, yPos));
                // Each month takes 15 points, so twelve months use 180 points of the page.
                yPos += 15;
            }
        }

        // This gap is added even when no monthly section was drawn.
        yPos += 20;

        // Top sales grid
        if (reportData.TopSales.Any())
        {
            // Under 200 points left after the monthly lines starts a new page for the grid at y =
            // 50.
            if (yPos > page.GetClientSize().Height - 200)
            {
                // The grid and the footer then go on this new page.
                page = document.Pages.Add();
                graphics = page.Graphics;
                yPos = 50;
            }

            var sectionFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
            graphics.DrawString("Top Sales", sectionFont, PdfBrushes.DarkBlue, new PointF(50, yPos));
            yPos += 20;

            // The grid shows name, price and date only. The buyer column is left out of the PDF.
            var salesGrid = CreateMarketplaceSalesGrid(reportData.TopSales);
            // Drawn without a paginating layout. At most ten rows exist.
            salesGrid.Draw(page, new PointF(50, yPos));
        }

        // Footer reads, for example, "Total Revenue: $150.00 from 3 sales".
        AddReportFooter(page, $"Total Revenue: {reportData.TotalRevenue.ToString("C", UsCulture)} from {reportData.TotalSales} sales");

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the sales report as an xlsx workbook: the top sales with a total on one sheet, the
    /// summary and every month on the other.
    /// </summary>
    public async Task<byte[]> GenerateMarketplaceSalesReportExcelAsync(
        Guid organizationId,
        MarketplaceSalesReportFilter? filter = null)
    {
        var reportData = await GenerateMarketplaceSalesReportAsync(organizationId, filter);

        using var excelEngine = new ExcelEngine();
        var application = excelEngine.Excel;
        application.DefaultVersion = ExcelVersion.Xlsx;

        // Two sheets: the top sales with a total on the first and the summary with the monthly
        // breakdown on the second.
        var workbook = application.Workbooks.Create(2);
        
        // Sheet 1: Sales
        var worksheet = workbook.Worksheets[0];
        // The first sheet holds only the top sales, at most ten rows, not every purchase.
        worksheet.Name = "Sales";
        
        worksheet.Range["A1"].Text = "Marketplace Sales Report";
        worksheet.Range["A1"].CellStyle.Font.Bold = true;
        worksheet.Range["A1"].CellStyle.Font.Size = 16;
        worksheet.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        worksheet.Range["A2"].Text = $"Generated: {reportData.GeneratedAt:yyyy-MM-dd HH:mm} UTC";
        worksheet.Range["A2"].CellStyle.Font.Size = 10;
        worksheet.Range["A2"].CellStyle.Font.Color = ExcelKnownColors.Grey_25_percent;

        // Four columns, A to D, with the price in B for the total formula.
        var headers = new[] { "Item Name", "Sale Price", "Sale Date", "Buyer" };
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Range[4, i + 1];
            cell.Text = headers[i];
            cell.CellStyle.Font.Bold = true;
            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(68, 114, 196);
            cell.CellStyle.Font.Color = ExcelKnownColors.White;
        }

        // Headers sit on row 4, so sales start on row 5.
        int row = 5;
        foreach (var sale in reportData.TopSales)
        {
            worksheet.Range[row, 1].Text = sale.ItemName ?? "";
            // The decimal price becomes a double because cell numbers are doubles.
            worksheet.Range[row, 2].Number = (double)sale.SalePrice;
            worksheet.Range[row, 2].NumberFormat = "$#,##0.00";
            // A real date cell, displayed as year-month-day, so it sorts as a date.
            worksheet.Range[row, 3].DateTime = sale.SaleDate;
            worksheet.Range[row, 3].NumberFormat = "yyyy-mm-dd";
            // This column reads "Anonymous" on every row, as set by the data method.
            worksheet.Range[row, 4].Text = sale.BuyerName ?? "";
            row++;
        }

        if (reportData.TopSales.Any())
        {
            // The "Total:" label sits in column A, left of the summed prices.
            worksheet.Range[row, 1].Text = "Total:";
            worksheet.Range[row, 1].CellStyle.Font.Bold = true;
            // The sum runs from row 5 to the last sale row. With 4 sales in rows 5 to 8, it
            // becomes =SUM(B5:B8) in row 9. It is only written when there is at least one sale.
            worksheet.Range[row, 2].Formula = $"=SUM(B5:B{row - 1})";
            // The total covers only the listed top sales, so with more than ten sales it is below
            // TotalRevenue on the summary sheet.
            worksheet.Range[row, 2].CellStyle.Font.Bold = true;
            worksheet.Range[row, 2].NumberFormat = "$#,##0.00";
        }

        // Fits widths after the totals row is written.
        worksheet.UsedRange.AutofitColumns();

        // Sheet 2: Summary
        var worksheet2 = workbook.Worksheets[1];
        // The second sheet carries the full figures and the monthly table.
        worksheet2.Name = "Summary";
        
        worksheet2.Range["A1"].Text = "Sales Summary";
        worksheet2.Range["A1"].CellStyle.Font.Bold = true;
        worksheet2.Range["A1"].CellStyle.Font.Size = 16;
        worksheet2.Range["A1"].CellStyle.Font.Color = ExcelKnownColors.Dark_blue;

        // Summary rows start at row 3.
        int summaryRow = 3;
        var summaryItems = new Dictionary<string, object>
        {
            { "Total Sales", reportData.TotalSales },
            { "Total Revenue", reportData.TotalRevenue.ToString("C", UsCulture) ?? "" },
            { "Average Sale Price", reportData.AverageSalePrice.ToString("C", UsCulture) ?? "" }
        };

        // Three entries fill rows 3 to 5 and leave summaryRow at 6.
        foreach (var item in summaryItems)
        {
            worksheet2.Range[summaryRow, 1].Text = item.Key;
            worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
            worksheet2.Range[summaryRow, 2].Text = item.Value.ToString();
            summaryRow++;
        }

        // Sales by Month
        summaryRow += 2;
        // After two blank rows the section title lands on row 8, the column headers on 9 and
        // months from row 10.
        worksheet2.Range[summaryRow, 1].Text = "Sales by Month";
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Size = 12;
        summaryRow++;
        
        worksheet2.Range[summaryRow, 1].Text = "Month";
        worksheet2.Range[summaryRow, 1].CellStyle.Font.Bold = true;
        worksheet2.Range[summaryRow, 2].Text = "Count";
        worksheet2.Range[summaryRow, 2].CellStyle.Font.Bold = true;
        worksheet2.Range[summaryRow, 3].Text = "Revenue";
        worksheet2.Range[summaryRow, 3].CellStyle.Font.Bold = true;
        summaryRow++;

        // Every month is listed here, unlike the twelve-line limit in the PDF.
        foreach (var month in reportData.SalesByMonth)
        {
            worksheet2.Range[summaryRow, 1].Text = month.Category;
            worksheet2.Range[summaryRow, 2].Number = month.Count;
            // Revenue is written as a number with currency format, so the column can be summed.
            worksheet2.Range[summaryRow, 3].Number = (double)month.Value;
            worksheet2.Range[summaryRow, 3].NumberFormat = "$#,##0.00";
            summaryRow++;
        }

        // Fits all three columns of the monthly table and the summary above it.
        worksheet2.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    #endregion

    #region CSV Generation Helpers

    /// <summary>
    /// Builds an inventory CSV: a few metadata lines, a blank line, then one row per item. Text
    /// fields are wrapped in quotes. Amounts use F2 with no thousands separator, so they add no
    /// extra commas to a row.
    /// </summary>
    private byte[] GenerateInventoryCsv(InventoryReportData data)
    {
        // The text is assembled in memory and encoded once at the end.
        var csv = new System.Text.StringBuilder();
        
        // Header with metadata
        csv.AppendLine("Inventory Report");
        // The CSV timestamps include seconds, unlike the minute precision of the PDF and Excel
        // headers.
        csv.AppendLine($"Generated: {data.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC");
        csv.AppendLine($"Total Items: {data.TotalItems}");
        // The dollar sign is literal text in front of an N2 number.
        csv.AppendLine($"Total Value: ${data.TotalValue:N2}");
        csv.AppendLine();
        
        // Column headers
        csv.AppendLine("Road Name,Road Number,Type,Scale,Manufacturer,Model,Condition,Purchase Price,Current Value,Acquired Date");
        
        // Data rows
        foreach (var item in data.Items)
        {
            // A null AcquiredDate leaves the last field empty.
            csv.AppendLine($"\"{item.RoadName}\",\"{item.RoadNumber}\",\"{item.Type}\",\"{item.Scale}\",\"{item.Manufacturer}\",\"{item.Model}\",\"{item.Condition}\",{item.PurchasePrice:F2},{item.CurrentValue:F2},{item.AcquiredDate:yyyy-MM-dd}");
        }
        
        // Encoding.UTF8.GetBytes returns the encoded text with no byte-order mark in front.
        return System.Text.Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// Builds a valuation CSV: summary lines, a blank line, then the top-valued items with their
    /// current value. Appreciation per item is not included.
    /// </summary>
    private byte[] GenerateValuationCsv(ValuationReportData data)
    {
        // Same build-then-encode pattern as the inventory CSV.
        var csv = new System.Text.StringBuilder();
        
        csv.AppendLine("Valuation Report");
        csv.AppendLine($"Generated: {data.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC");
        csv.AppendLine($"Total Items: {data.TotalItems}");
        csv.AppendLine($"Total Current Value: ${data.TotalCurrentValue:N2}");
        csv.AppendLine($"Total Purchase Price: ${data.TotalPurchasePrice:N2}");
        // The appreciation line adds the percentage in parentheses with two decimals.
        csv.AppendLine($"Total Appreciation: ${data.TotalAppreciation:N2} ({data.AppreciationPercentage:F2}%)");
        csv.AppendLine();
        
        // Only the top valued items are listed, at most ten, under their own label.
        csv.AppendLine("Top Valued Items:");
        csv.AppendLine("Road Name,Road Number,Type,Current Value");
        foreach (var item in data.TopValuedItems)
        {
            // Text fields are quoted, and the value uses F2 so no thousands separator appears.
            csv.AppendLine($"\"{item.RoadName}\",\"{item.RoadNumber}\",\"{item.Type}\",{item.CurrentValue:F2}");
        }
        
        // Encoded as UTF-8 with no byte-order mark.
        return System.Text.Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// Builds a museum CSV: counts, a blank line, then one row per exhibit item.
    /// </summary>
    private byte[] GenerateMuseumExhibitsCsv(MuseumExhibitsReportData data)
    {
        var csv = new System.Text.StringBuilder();
        
        csv.AppendLine("Museum Exhibits Report");
        csv.AppendLine($"Generated: {data.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC");
        csv.AppendLine($"Total Items: {data.TotalItems}");
        // Only the on-display and in-storage counts are printed. Unlocated equals TotalItems minus
        // both.
        csv.AppendLine($"On Display: {data.OnDisplay}");
        csv.AppendLine($"In Storage: {data.InStorage}");
        // The blank line separates the metadata from the column header row.
        csv.AppendLine();
        
        csv.AppendLine("Road Name,Road Number,Type,Scale,Era,Location,On Display,Current Value");
        foreach (var item in data.Items)
        {
            // IsOnDisplay is written unquoted as "True" or "False", the bool's text form.
            csv.AppendLine($"\"{item.RoadName}\",\"{item.RoadNumber}\",\"{item.Type}\",\"{item.Scale}\",\"{item.Era}\",\"{item.LocationName}\",{item.IsOnDisplay},{item.CurrentValue:F2}");
        }
        
        // Returns the encoded text ready to be written as a file.
        return System.Text.Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// Builds a membership CSV: club name, counts, then every member row whatever the status.
    /// </summary>
    private byte[] GenerateClubMembershipCsv(ClubMembershipReportData data)
    {
        var csv = new System.Text.StringBuilder();
        
        // The club name follows the title on the first line, as in the Excel title cell.
        csv.AppendLine($"Club Membership Report - {data.ClubName}");
        csv.AppendLine($"Generated: {data.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC");
        csv.AppendLine($"Total Members: {data.TotalMembers}");
        csv.AppendLine($"Active Members: {data.ActiveMembers}");
        csv.AppendLine();
        
        // Five columns. Dates are written as year-month-day text.
        csv.AppendLine("User Name,Role,Joined At,Post Count,Last Activity");
        foreach (var member in data.Members)
        {
            // A member with no LastActivityAt gets an empty last field, because formatting a null
            // value yields nothing.
            csv.AppendLine($"\"{member.UserName}\",\"{member.Role}\",{member.JoinedAt:yyyy-MM-dd},{member.PostCount},{member.LastActivityAt:yyyy-MM-dd}");
        }
        
        // Encoded as UTF-8 with no byte-order mark.
        return System.Text.Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// Builds a sales CSV: revenue figures, then the top sales with price and date.
    /// </summary>
    private byte[] GenerateMarketplaceSalesCsv(MarketplaceSalesReportData data)
    {
        var csv = new System.Text.StringBuilder();
        
        csv.AppendLine("Marketplace Sales Report");
        csv.AppendLine($"Generated: {data.GeneratedAt:yyyy-MM-dd HH:mm:ss} UTC");
        csv.AppendLine($"Total Sales: {data.TotalSales}");
        csv.AppendLine($"Total Revenue: ${data.TotalRevenue:N2}");
        csv.AppendLine($"Average Sale Price: ${data.AverageSalePrice:N2}");
        csv.AppendLine();
        
        // Three columns. The buyer name is not exported in CSV.
        csv.AppendLine("Item Name,Sale Price,Sale Date");
        foreach (var sale in data.TopSales)
        {
            // Prices use F2 and dates year-month-day, with only the item name quoted.
            csv.AppendLine($"\"{sale.ItemName}\",{sale.SalePrice:F2},{sale.SaleDate:yyyy-MM-dd}");
        }
        
        // Returns the encoded bytes of the whole report text.
        return System.Text.Encoding.UTF8.GetBytes(csv.ToString());
    }

    #endregion

    #region PDF Helper Methods

    /// <summary>
    /// Draws the title block from y = 50 and returns the y of the next free line. The title takes
    /// 30 points, the organisation line 20 (only when a name is given), the generated line 15 and
    /// the period line 15. With all four lines the result is 130.
    /// </summary>
    private float AddReportHeader(
        PdfGraphics graphics,
        string title,
        string? organizationName = null,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        // Every header starts 50 points from the top, at the same 50-point left margin as the rest
        // of the page.
        float yPosition = 50;

        // Title
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 24, PdfFontStyle.Bold);
        // The title is drawn in bold 24-point dark blue, and the next line starts 30 points lower.
        graphics.DrawString(title, titleFont, PdfBrushes.DarkBlue, new PointF(50, yPosition));
        yPosition += 30;

        // Organization
        if (!string.IsNullOrEmpty(organizationName))
        {
            var orgFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12);
            graphics.DrawString($"Organization: {organizationName}", orgFont, PdfBrushes.Black, new PointF(50, yPosition));
            yPosition += 20;
        }

        // Generated date
        var dateFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        // The timestamp is taken at drawing time, separately from the GeneratedAt stored in the
        // report data.
        graphics.DrawString($"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC", dateFont, PdfBrushes.Gray, new PointF(50, yPosition));
        yPosition += 15;

        // Date range if specified
        if (startDate.HasValue || endDate.HasValue)
        {
            // An open start reads "All" and an open end reads "Present".
            var dateRangeText = $"Period: {startDate?.ToString("yyyy-MM-dd") ?? "All"} to {endDate?.ToString("yyyy-MM-dd") ?? "Present"}";
            // The period line uses the same gray 10-point font as the generated line.
            graphics.DrawString(dateRangeText, dateFont, PdfBrushes.Gray, new PointF(50, yPosition));
            yPosition += 15;
        }

        // Callers add their own gap to this value before drawing the summary.
        return yPosition;
    }

    /// <summary>
    /// Draws one footer line on the given page only. Callers pass the last page they drew on, so
    /// earlier pages get no footer.
    /// </summary>
    private void AddReportFooter(PdfPage page, string footerText)
    {
        // Bold 10-point, the same font the inventory footer uses.
        var font = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
        // The footer sits 30 points above the bottom of the page's client area, at a 50-point left
        // margin, the same position used by the inventory footer loop.
        float yPos = page.GetClientSize().Height - 30;
        // The text is drawn in dark green, left-aligned at the 50-point margin.
        page.Graphics.DrawString(footerText, font, PdfBrushes.DarkGreen, new PointF(50, yPos));
    }

    /// <summary>
    /// Builds the seven-column inventory grid: name, number, manufacturer, type, scale, condition
    /// and current value. The PDF leaves out purchase price and location, which the Excel sheet
    /// includes.
    /// </summary>
    private PdfGrid CreateInventoryGrid(List<InventoryReportItem> items)
    {
        var grid = new PdfGrid();
        // Body cells use 8 points. The header row below overrides this with 9-point bold.
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        // Headers
        grid.Columns.Add(7);
        // The seven widths total 440 points, starting at the 50-point left margin used throughout.
        grid.Columns[0].Width = 80;
        grid.Columns[1].Width = 60;
        grid.Columns[2].Width = 80;
        grid.Columns[3].Width = 60;
        grid.Columns[4].Width = 40;
        grid.Columns[5].Width = 60;
        grid.Columns[6].Width = 60;

        // One header row is added and styled with the shared blue fill and white bold text.
        PdfGridRow header = grid.Headers.Add(1)[0];
        header.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(68, 114, 196));
        header.Style.TextBrush = PdfBrushes.White;
        header.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);

        // The header order here puts Type before Scale, unlike the Excel sheet.
        header.Cells[0].Value = "Road Name";
        header.Cells[1].Value = "Number";
        header.Cells[2].Value = "Manufacturer";
        header.Cells[3].Value = "Type";
        header.Cells[4].Value = "Scale";
        header.Cells[5].Value = "Condition";
        header.Cells[6].Value = "Value";

        // Data rows
        foreach (var item in items)
        {
            // One grid row per item, in the order the list arrives.
            var row = grid.Rows.Add();
            row.Cells[0].Value = item.RoadName ?? "";
            row.Cells[1].Value = item.RoadNumber ?? "";
            row.Cells[2].Value = item.Manufacturer ?? "";
            row.Cells[3].Value = item.Type ?? "";
            row.Cells[4].Value = item.Scale ?? "";
            row.Cells[5].Value = item.Condition ?? "";
            // Only the current value is shown, formatted as currency.
            row.Cells[6].Value = item.CurrentValue.ToString("C");
        }

        // Long rows may split across a page boundary instead of being pushed whole onto the next
        // page.
        grid.AllowRowBreakAcrossPages = true;
        // The caller chooses the layout when drawing. The inventory PDF paginates this grid.
        return grid;
    }

    /// <summary>
    /// Builds the valuation grid with name, number, type, purchase and current price, plus an
    /// appreciation percentage column when showAppreciation is true.
    /// </summary>
    private PdfGrid CreateValuationGrid(List<InventoryReportItem> items, bool showAppreciation)
    {
        var grid = new PdfGrid();
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        // The appreciation column exists only when requested. Columns[5] and Cells[5] are touched
        // only under the same flag, so the two column counts stay consistent.
        int columnCount = showAppreciation ? 6 : 5;
        // Columns 0 to 4 always exist, and column 5 only with the flag.
        grid.Columns.Add(columnCount);
        // The five base widths total 380 points, or 440 with the appreciation column.
        grid.Columns[0].Width = 100;
        grid.Columns[1].Width = 60;
        grid.Columns[2].Width = 80;
        grid.Columns[3].Width = 70;
        grid.Columns[4].Width = 70;

        if (showAppreciation)
            grid.Columns[5].Width = 60;

        // Same header style as the other grids.
        PdfGridRow header = grid.Headers.Add(1)[0];
        header.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(68, 114, 196));
        header.Style.TextBrush = PdfBrushes.White;
        header.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);

        header.Cells[0].Value = "Road Name";
        header.Cells[1].Value = "Number";
        header.Cells[2].Value = "Type";
        header.Cells[3].Value = "Purchase";
        header.Cells[4].Value = "Current";
        // The sixth header is written only when the column was created.
        if (showAppreciation)
            header.Cells[5].Value = "Apprc %";

        foreach (var item in items)
        {
            var row = grid.Rows.Add();
            // Text cells fall back to empty strings for nulls.
            row.Cells[0].Value = item.RoadName ?? "";
            row.Cells[1].Value = item.RoadNumber ?? "";
            row.Cells[2].Value = item.Type ?? "";
            // Both prices are shown as currency. Missing prices already arrive as 0.
            row.Cells[3].Value = item.PurchasePrice.ToString("C");
            row.Cells[4].Value = item.CurrentValue.ToString("C");
            
            if (showAppreciation)
            {
                // The percentage is shown as 0 when nothing was paid, to avoid division by zero.
                // Buying at 80 and now holding at 100 shows "25.0%".
                var appreciationPercent = item.PurchasePrice > 0 
                    ? ((item.CurrentValue - item.PurchasePrice) / item.PurchasePrice * 100) 
                    : 0;
                // F1 shows one decimal, as in "25.0%". A loss shows a negative percentage.
                row.Cells[5].Value = $"{appreciationPercent:F1}%";
            }
        }

        // Rows may split over a page break when the grid is drawn on a paginating layout.
        grid.AllowRowBreakAcrossPages = true;
        return grid;
    }

    /// <summary>
    /// Builds the seven-column exhibit grid and highlights the rows of items on display.
    /// </summary>
    private PdfGrid CreateMuseumExhibitsGrid(List<MuseumExhibitItem> items)
    {
        var grid = new PdfGrid();
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        // The widths total 430 points.
        grid.Columns.Add(7);
        grid.Columns[0].Width = 80;
        grid.Columns[1].Width = 50;
        grid.Columns[2].Width = 60;
        grid.Columns[3].Width = 40;
        grid.Columns[4].Width = 60;
        grid.Columns[5].Width = 80;
        grid.Columns[6].Width = 60;

        PdfGridRow header = grid.Headers.Add(1)[0];
        header.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(68, 114, 196));
        header.Style.TextBrush = PdfBrushes.White;
        header.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);

        // Era and Location are shown here. Manufacturer is left out of the PDF grid.
        header.Cells[0].Value = "Road Name";
        header.Cells[1].Value = "Number";
        header.Cells[2].Value = "Type";
        header.Cells[3].Value = "Scale";
        header.Cells[4].Value = "Era";
        header.Cells[5].Value = "Location";
        header.Cells[6].Value = "Value";

        foreach (var item in items)
        {
            // One row per exhibit, in the order of the data's Items list.
            var row = grid.Rows.Add();
            row.Cells[0].Value = item.RoadName ?? "";
            row.Cells[1].Value = item.RoadNumber ?? "";
            row.Cells[2].Value = item.Type ?? "";
            row.Cells[3].Value = item.Scale ?? "";
            row.Cells[4].Value = item.Era ?? "";
            // Items with no location show "Unlocated", the mapper's fallback.
            row.Cells[5].Value = item.LocationName ?? "";
            row.Cells[6].Value = item.CurrentValue.ToString("C");

            if (item.IsOnDisplay)
            {
                // Rows for items on display get a light background so they stand out from stored
                // and unlocated items.
                row.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(230, 245, 255));
            }
        }

        // Same row-break setting as the other grids.
        grid.AllowRowBreakAcrossPages = true;
        return grid;
    }

    /// <summary>
    /// Builds the five-column member grid shared by the top-contributor and recent-member sections.
    /// </summary>
    private PdfGrid CreateClubMembershipGrid(List<ClubMemberItem> members)
    {
        var grid = new PdfGrid();
        // Member grids use 9-point body text and a 10-point bold header, one size larger than the
        // inventory grids.
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        grid.Columns.Add(5);
        // The widths total 420 points, with the widest column for the member name.
        grid.Columns[0].Width = 120;
        grid.Columns[1].Width = 80;
        grid.Columns[2].Width = 80;
        grid.Columns[3].Width = 60;
        grid.Columns[4].Width = 80;

        PdfGridRow header = grid.Headers.Add(1)[0];
        header.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(68, 114, 196));
        header.Style.TextBrush = PdfBrushes.White;
        header.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);

        // Column order matches the Excel member sheet: name, role, joined, posts, last activity.
        header.Cells[0].Value = "Member Name";
        header.Cells[1].Value = "Role";
        header.Cells[2].Value = "Joined";
        header.Cells[3].Value = "Posts";
        header.Cells[4].Value = "Last Activity";

        foreach (var member in members)
        {
            // One row per member, in the list's existing order.
            var row = grid.Rows.Add();
            // The user name is already "Unknown" when no user was loaded.
            row.Cells[0].Value = member.UserName;
            row.Cells[1].Value = member.Role;
            row.Cells[2].Value = member.JoinedAt.ToString("yyyy-MM-dd");
            // Post counts are shown as plain digits.
            row.Cells[3].Value = member.PostCount.ToString();
            // Members with no activity show "Never", matching the Excel export.
            row.Cells[4].Value = member.LastActivityAt?.ToString("yyyy-MM-dd") ?? "Never";
        }

        // The grid is drawn without a paginating layout by the membership PDF.
        grid.AllowRowBreakAcrossPages = true;
        return grid;
    }

    /// <summary>
    /// Builds the three-column sales grid: item name, price and date.
    /// </summary>
    private PdfGrid CreateMarketplaceSalesGrid(List<MarketplaceSaleItem> sales)
    {
        var grid = new PdfGrid();
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9);

        // Three columns. There is no buyer column in the PDF.
        grid.Columns.Add(3);
        // The wide first column leaves room for listing titles. The three widths total 430 points.
        grid.Columns[0].Width = 250;
        grid.Columns[1].Width = 80;
        grid.Columns[2].Width = 100;

        PdfGridRow header = grid.Headers.Add(1)[0];
        header.Style.BackgroundBrush = new PdfSolidBrush(new PdfColor(68, 114, 196));
        header.Style.TextBrush = PdfBrushes.White;
        header.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);

        // Header labels match the first three Excel columns.
        header.Cells[0].Value = "Item Name";
        header.Cells[1].Value = "Sale Price";
        header.Cells[2].Value = "Sale Date";

        foreach (var sale in sales)
        {
            var row = grid.Rows.Add();
            // The item name is the listing title loaded with each purchase.
            row.Cells[0].Value = sale.ItemName;
            row.Cells[1].Value = sale.SalePrice.ToString("C");
            // Dates show as year-month-day text.
            row.Cells[2].Value = sale.SaleDate.ToString("yyyy-MM-dd");
        }

        // Row breaks across pages are allowed as in the other grids.
        grid.AllowRowBreakAcrossPages = true;
        return grid;
    }

    #endregion
}
