/*
 * Builds PDF reports of rolling stock records with Syncfusion: a filtered, sorted inventory table,
 * a one-item detail sheet, or many detail sheets in one document. Each public method loads rows
 * and photos through the injected database context. It then sets page size, orientation and
 * 40-point margins, draws content with the private helpers, saves to a memory stream and returns
 * the bytes with counts and totals. The list path runs filtering, then ApplySorting, then
 * CreateInventoryListGrid, and stamps footers only after the grid has paginated. The detail paths
 * call AddItemDetailPage once per item, which stacks sections by passing a y coordinate through
 * AddSection and AddFieldRow.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Print;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Barcode;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Grid;

namespace NorraTia.Infrastructure.Services.Print;

/// <summary>
/// Syncfusion-based implementation of inventory print service.
/// Generates PDF reports using Syncfusion components.
/// </summary>
public class SyncfusionInventoryPrintService : IInventoryPrintService
{
    /// <summary>
    /// Source of the RollingStocks and Photos sets; every use of it in this class is a read query.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SyncfusionInventoryPrintService> _logger;

    // Colors for report styling
    private static readonly PdfColor HeaderBlue = new(68, 114, 196);
    /// <summary>
    /// Background of every second data row in the list grid.
    /// </summary>
    private static readonly PdfColor LightGray = new(245, 245, 245);
    /// <summary>
    /// Colour of section headings on detail sheets.
    /// </summary>
    private static readonly PdfColor DarkGray = new(100, 100, 100);

    public SyncfusionInventoryPrintService(
        IApplicationDbContext context,
        ILogger<SyncfusionInventoryPrintService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Starts from the organization's items whose DeletedAt is null and narrows only by the filters
    /// that are set, so with no options set every such item is listed. Items are queried first,
    /// then primary photos for those item ids. Footers are added after the grid is drawn because
    /// they need the final page count.
    /// </summary>
    public async Task<PrintResultDto> GenerateListPdfAsync(
        Guid organizationId,
        InventoryListPrintOptions options,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Generating inventory list PDF for organization {OrgId} with layout {Layout}",
            organizationId, options.Layout);

        // Query items with filters
        var query = _context.RollingStocks
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null);

        // A null or empty selection means no id filter, not an empty result.
        if (options.SelectedItemIds?.Any() == true)
            query = query.Where(rs => options.SelectedItemIds.Contains(rs.Id));
        if (!string.IsNullOrEmpty(options.ScaleFilter))
            query = query.Where(rs => rs.Scale == options.ScaleFilter);
        // A status text that does not parse to RollingStockStatus adds no filter, so an
        // unrecognised value lists every status.
        if (!string.IsNullOrEmpty(options.StatusFilter) &&
            Enum.TryParse<RollingStockStatus>(options.StatusFilter, out var statusEnum))
            query = query.Where(rs => rs.Status == statusEnum);
        // Both bounds are inclusive, and items with no CurrentValue drop out once either bound is
        // set.
        if (options.MinValue.HasValue)
            query = query.Where(rs => rs.CurrentValue >= options.MinValue.Value);
        if (options.MaxValue.HasValue)
            query = query.Where(rs => rs.CurrentValue <= options.MaxValue.Value);

        // Apply sorting
        query = ApplySorting(query, options.SortBy, options.SortDirection);

        // Sorting is already part of the query, so grid rows appear in this order.
        var items = await query.ToListAsync(cancellationToken);

        // Get primary photos
        var photoQuery = _context.Photos
            .Where(p => p.EntityType == "RollingStock" && p.IsPrimary);
        // Keyed by item id, this map is used only to tell which items have a primary photo. At
        // most one primary photo per item is expected, because a repeated key makes
        // ToDictionaryAsync throw.
        var photos = await photoQuery
            .Where(p => items.Select(i => i.Id).Contains(p.EntityId))
            .ToDictionaryAsync(p => p.EntityId, p => p.Url, cancellationToken);

        // Generate PDF
        using var document = new PdfDocument();
        // Applies to every page added later, including pages the grid creates when it paginates.
        document.PageSettings.Size = GetPdfPageSize(options.PageSize);
        document.PageSettings.Orientation = options.Orientation == PrintPageOrientation.Landscape
            ? PdfPageOrientation.Landscape
            : PdfPageOrientation.Portrait;
        // Drawing coordinates below are relative to the client area inside these margins, so (0,0)
        // is the top-left of the printable region.
        document.PageSettings.Margins.All = 40;

        // Add page
        var page = document.Pages.Add();
        // Graphics of the first page only; the report header is drawn here and not on pages the
        // grid adds.
        var graphics = page.Graphics;

        float yPosition = 0;

        // Header
        if (options.IncludeHeader)
        {
            // AddReportHeader returns the y of its separator line, which is 62.
            yPosition = AddReportHeader(graphics, options.ReportTitle, items.Count);
        }

        // Gap above the grid: the grid starts at 62 + 20 = 82 with a header, or at 20 without one.
        yPosition += 20;

        // Create grid
        var grid = CreateInventoryListGrid(items, photos, options);

        // Layout options
        var layoutFormat = new PdfLayoutFormat
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage,
            PaginateBounds = new RectangleF(0, 0, page.GetClientSize().Width, page.GetClientSize().Height)
        };

        // Draw grid
        grid.Draw(page, new PointF(0, yPosition), layoutFormat);

        // Add footer to all pages
        if (options.IncludePageNumbers || options.IncludeTotalCount || options.IncludeTotalValue)
        {
            // Missing values count as zero, so values 100, null and 25.50 give a footer total of
            // 125.50.
            var totalValue = items.Sum(i => i.CurrentValue ?? 0);
            // Runs only after the grid has paginated, so "Page i of N" uses the final page count.
            AddFooterToAllPages(document, options, items.Count, totalValue);
        }

        // ToArray copies the saved bytes out before the stream is disposed at method end.
        using var stream = new MemoryStream();
        document.Save(stream);

        _logger.LogInformation(
            "Generated inventory list PDF with {ItemCount} items, {PageCount} pages",
            items.Count, document.Pages.Count);

        // The file name uses the UTC date. TotalValue sums only non-null values and so matches the
        // footer total.
        return new PrintResultDto
        {
            PdfContent = stream.ToArray(),
            FileName = $"Inventory-List-{DateTime.UtcNow:yyyy-MM-dd}.pdf",
            ItemCount = items.Count,
            PageCount = document.Pages.Count,
            TotalValue = items.Sum(i => i.CurrentValue),
            GeneratedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Matches the item only on id and organization. Photos are read primary first, then by
    /// ascending Position.
    /// </summary>
    public async Task<PrintResultDto> GenerateDetailPdfAsync(
        Guid organizationId,
        Guid itemId,
        ItemDetailPrintOptions options,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating item detail PDF for item {ItemId}", itemId);

        var item = await _context.RollingStocks
            .FirstOrDefaultAsync(rs => rs.Id == itemId && rs.OrganizationId == organizationId, cancellationToken);

        // A missing item, or one owned by another organization, yields empty PdfContent and zero
        // counts instead of an exception, so callers can detect it by the empty content.
        if (item == null)
        {
            _logger.LogWarning("Item {ItemId} not found for organization {OrgId}", itemId, organizationId);
            return new PrintResultDto
            {
                PdfContent = Array.Empty<byte>(),
                FileName = "not-found.pdf",
                ItemCount = 0,
                PageCount = 0
            };
        }

        // Get photos
        var photos = await _context.Photos
            .Where(p => p.EntityId == itemId && p.EntityType == "RollingStock")
            .OrderByDescending(p => p.IsPrimary)
            .ThenBy(p => p.Position)
            .ToListAsync(cancellationToken);

        using var document = new PdfDocument();
        document.PageSettings.Size = GetPdfPageSize(options.PageSize);
        document.PageSettings.Orientation = options.Orientation == PrintPageOrientation.Landscape
            ? PdfPageOrientation.Landscape
            : PdfPageOrientation.Portrait;
        document.PageSettings.Margins.All = 40;

        // Generate detail page
        AddItemDetailPage(document, item, photos, options);

        using var stream = new MemoryStream();
        document.Save(stream);

        // ReportingMark takes precedence over RoadName in the file name. Null parts become empty
        // text, so a missing road number gives a name such as "ABC-".
        var identifier = !string.IsNullOrEmpty(item.ReportingMark)
            ? $"{item.ReportingMark}-{item.RoadNumber}"
            : $"{item.RoadName}-{item.RoadNumber}";

        _logger.LogInformation("Generated item detail PDF for {Identifier}", identifier);

        return new PrintResultDto
        {
            PdfContent = stream.ToArray(),
            FileName = $"Item-Detail-{identifier}-{DateTime.UtcNow:yyyy-MM-dd}.pdf",
            ItemCount = 1,
            PageCount = document.Pages.Count,
            TotalValue = item.CurrentValue,
            GeneratedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Ids that are not found, or that belong to another organization, are skipped, so ItemCount
    /// can be lower than itemIds.Count. No ordering is applied, so pages follow the order the
    /// database returns the rows.
    /// </summary>
    public async Task<PrintResultDto> GenerateBatchDetailPdfAsync(
        Guid organizationId,
        List<Guid> itemIds,
        ItemDetailPrintOptions options,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating batch detail PDF for {Count} items", itemIds.Count);

        var items = await _context.RollingStocks
            .Where(rs => itemIds.Contains(rs.Id) && rs.OrganizationId == organizationId)
            .ToListAsync(cancellationToken);

        // One query fetches the photos for all items; grouping and ordering then happen in memory.
        var allPhotos = await _context.Photos
            .Where(p => itemIds.Contains(p.EntityId) && p.EntityType == "RollingStock")
            .ToListAsync(cancellationToken);

        // Uses the same order as the one-item path: primary photo first, then ascending Position.
        var photosByItem = allPhotos
            .GroupBy(p => p.EntityId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.IsPrimary).ThenBy(p => p.Position).ToList());

        using var document = new PdfDocument();
        document.PageSettings.Size = GetPdfPageSize(options.PageSize);
        document.PageSettings.Orientation = options.Orientation == PrintPageOrientation.Landscape
            ? PdfPageOrientation.Landscape
            : PdfPageOrientation.Portrait;
        document.PageSettings.Margins.All = 40;

        foreach (var item in items)
        {
            // Items without photos get an empty list, so AddItemDetailPage always receives a
            // non-null list.
            var photos = photosByItem.GetValueOrDefault(item.Id) ?? new List<Photo>();
            AddItemDetailPage(document, item, photos, options);
        }

        using var stream = new MemoryStream();
        document.Save(stream);

        _logger.LogInformation(
            "Generated batch detail PDF with {ItemCount} items, {PageCount} pages",
            items.Count, document.Pages.Count);

        return new PrintResultDto
        {
            PdfContent = stream.ToArray(),
            FileName = $"Item-Details-Batch-{DateTime.UtcNow:yyyy-MM-dd}.pdf",
            ItemCount = items.Count,
            PageCount = document.Pages.Count,
            TotalValue = items.Sum(i => i.CurrentValue),
            GeneratedAt = DateTime.UtcNow
        };
    }

    #region Private Helper Methods

    /// <summary>
    /// sortBy is matched case-insensitively. A null or unrecognised key falls back to road name
    /// then road number, always ascending, whatever the direction.
    /// </summary>
    private static IQueryable<RollingStock> ApplySorting(
        IQueryable<RollingStock> query, string? sortBy, SortDirection direction)
    {
        var isDescending = direction == SortDirection.Descending;

        return sortBy?.ToLowerInvariant() switch
        {
            "roadname" => isDescending
                ? query.OrderByDescending(r => r.RoadName)
                : query.OrderBy(r => r.RoadName),
            "roadnumber" => isDescending
                ? query.OrderByDescending(r => r.RoadNumber)
                : query.OrderBy(r => r.RoadNumber),
            "type" => isDescending
                ? query.OrderByDescending(r => r.Type)
                : query.OrderBy(r => r.Type),
            "scale" => isDescending
                ? query.OrderByDescending(r => r.Scale)
                : query.OrderBy(r => r.Scale),
            "manufacturer" => isDescending
                ? query.OrderByDescending(r => r.Manufacturer)
                : query.OrderBy(r => r.Manufacturer),
            "value" => isDescending
                ? query.OrderByDescending(r => r.CurrentValue)
                : query.OrderBy(r => r.CurrentValue),
            "dateadded" => isDescending
                ? query.OrderByDescending(r => r.CreatedAt)
                : query.OrderBy(r => r.CreatedAt),
            _ => query.OrderBy(r => r.RoadName).ThenBy(r => r.RoadNumber)
        };
    }

    /// <summary>
    /// Sizes are in PDF points at 72 per inch and given in portrait; the document's orientation
    /// setting is applied on top. Every size other than A4 and Legal, including unknown values,
    /// prints as Letter.
    /// </summary>
    private static SizeF GetPdfPageSize(PrintPageSize pageSize) => pageSize switch
    {
        PrintPageSize.A4 => new SizeF(595, 842),          // 8.27 x 11.69 inches at 72 DPI
        PrintPageSize.Legal => new SizeF(612, 1008),      // 8.5 x 14 inches
        _ => new SizeF(612, 792)                           // Letter: 8.5 x 11 inches
    };

    /// <summary>
    /// Draws the title, generation time, item count and a rule from the top of the client area, and
    /// returns the rule's y: 28 + 14 + 20 = 62.
    /// </summary>
    private static float AddReportHeader(
        PdfGraphics graphics, string title, int itemCount)
    {
        float y = 0;

        // Title
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 20, PdfFontStyle.Bold);
        graphics.DrawString(title, titleFont, new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 28;

        // Date
        var dateFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        // The time is in UTC, but month and AM/PM names follow the current culture.
        graphics.DrawString(
            $"Generated: {DateTime.UtcNow:MMMM d, yyyy 'at' h:mm tt} UTC",
            dateFont, PdfBrushes.Gray, new PointF(0, y));
        y += 14;

        // Count
        graphics.DrawString(
            $"Total Items: {itemCount}",
            dateFont, PdfBrushes.Gray, new PointF(0, y));
        // The returned y is the separator's own position, not a point below it.
        y += 20;

        // Separator line
        graphics.DrawLine(new PdfPen(new PdfColor(200, 200, 200), 1),
            new PointF(0, y), new PointF(520, y));

        return y;
    }

    private static void AddFooterToAllPages(
        PdfDocument document, InventoryListPrintOptions options,
        int itemCount, decimal totalValue)
    {
        // One font instance is shared across the footers of all pages.
        var footerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        // Runs once every page exists, so each footer can show the total page count.
        for (int i = 0; i < document.Pages.Count; i++)
        {
            var page = document.Pages[i];
            var graphics = page.Graphics;
            float pageHeight = page.GetClientSize().Height;
            float pageWidth = page.GetClientSize().Width;
            // Footer text is drawn with its top 20 points above the bottom of the client area.
            float footerY = pageHeight - 20;

            // Page number (right side)
            if (options.IncludePageNumbers)
            {
                // Right-aligned by measuring the text and subtracting its width from the page
                // width, for example "Page 2 of 5".
                var pageText = $"Page {i + 1} of {document.Pages.Count}";
                var textSize = footerFont.MeasureString(pageText);
                graphics.DrawString(pageText, footerFont, PdfBrushes.Gray,
                    new PointF(pageWidth - textSize.Width, footerY));
            }

            // Left side footer items
            var leftItems = new List<string>();
            if (options.IncludeTotalCount)
            {
                leftItems.Add($"Items: {itemCount}");
            }
            if (options.IncludeTotalValue)
            {
                // Currency format follows the current culture here, unlike the en-US format of the
                // grid's Value column.
                leftItems.Add($"Total Value: {totalValue:C}");
            }

            // Page numbers can be on while both left items are off, so the left text is drawn only
            // when there is something to join.
            if (leftItems.Any())
            {
                graphics.DrawString(string.Join(" | ", leftItems), footerFont,
                    PdfBrushes.Gray, new PointF(0, footerY));
            }
        }
    }

    /// <summary>
    /// Creates one column per selected name, in the given order. The same list drives widths,
    /// headers and cell values, so index i refers to the same column in all three.
    /// </summary>
    private PdfGrid CreateInventoryListGrid(
        List<RollingStock> items, Dictionary<Guid, string> photos,
        InventoryListPrintOptions options)
    {
        var grid = new PdfGrid();
        var columns = options.SelectedColumns;
        // Only the row height is taken: Condensed 35, Standard 55, Gallery 110.
        var (_, rowHeight) = GetLayoutDimensions(options.Layout);

        // Add columns
        grid.Columns.Add(columns.Count);

        // Set column widths based on content type
        SetColumnWidths(grid, columns, options.Layout);

        // Add header row
        var headerRow = grid.Headers.Add(1)[0];
        headerRow.Style.BackgroundBrush = new PdfSolidBrush(HeaderBlue);
        headerRow.Style.TextBrush = PdfBrushes.White;
        headerRow.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);

        for (int i = 0; i < columns.Count; i++)
        {
            headerRow.Cells[i].Value = GetColumnHeader(columns[i]);
            headerRow.Cells[i].StringFormat = new PdfStringFormat(
                PdfTextAlignment.Left, PdfVerticalAlignment.Middle);
        }

        // Style data rows
        grid.Style.Font = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        grid.Style.CellPadding = new PdfPaddings(4, 4, 4, 4);

        // Add data rows
        foreach (var item in items)
        {
            var row = grid.Rows.Add();
            // Every data row gets the layout's fixed height.
            row.Height = rowHeight;

            for (int i = 0; i < columns.Count; i++)
            {
                var cell = row.Cells[i];
                cell.Value = GetCellValue(item, columns[i], photos);
                cell.StringFormat = new PdfStringFormat(
                    PdfTextAlignment.Left, PdfVerticalAlignment.Middle);
            }
        }

        // Alternating row colors
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            // Rows 1, 3, 5 and so on (the second, fourth, ...) turn grey. Header rows live in
            // Headers and are not counted here.
            if (i % 2 == 1)
            {
                grid.Rows[i].Style.BackgroundBrush = new PdfSolidBrush(LightGray);
            }
        }

        // Row breaks
        grid.AllowRowBreakAcrossPages = true;
        // Repeats the blue header row on every page the grid spills onto.
        grid.RepeatHeader = true;

        return grid;
    }

    /// <summary>
    /// Unknown layouts get the Standard values.
    /// </summary>
    private static (int photoHeight, float rowHeight) GetLayoutDimensions(InventoryListLayout layout)
    {
        return layout switch
        {
            InventoryListLayout.Condensed => (30, 35),
            InventoryListLayout.Standard => (50, 55),
            InventoryListLayout.Gallery => (100, 110),
            _ => (50, 55)
        };
    }

    /// <summary>
    /// Widths are in points and looked up by exact, case-sensitive column name; names not in the
    /// table get 50. The thumbnail width follows the layout, matching the row heights 35, 55 and
    /// 110.
    /// </summary>
    private static void SetColumnWidths(PdfGrid grid, List<string> columns, InventoryListLayout layout)
    {
        // Base widths
        var widths = new Dictionary<string, float>
        {
            // Photo column
            { "Thumbnail", layout == InventoryListLayout.Gallery ? 110 : layout == InventoryListLayout.Condensed ? 35 : 55 },
            // Road info
            { "RoadName", 70 },
            { "RoadNumber", 50 },
            { "ReportingMark", 50 },
            { "IdentificationSystem", 45 },
            // Equipment info
            { "Type", 60 },
            { "Scale", 35 },
            { "Era", 50 },
            { "Condition", 55 },
            // Manufacturer info
            { "Manufacturer", 70 },
            { "Model", 60 },
            { "ManufacturerSku", 60 },
            { "ProductLine", 60 },
            { "YearManufactured", 40 },
            // Details
            { "Color", 55 },
            { "Weight", 40 },
            { "WheelArrangement", 55 },
            { "CouplerType", 55 },
            { "HasDcc", 30 },
            { "DccAddress", 45 },
            { "DecoderType", 60 },
            { "HasSound", 35 },
            { "IsWeathered", 45 },
            // Valuation
            { "Value", 55 },
            { "PurchasePrice", 55 },
            { "PurchaseDate", 55 },
            { "PurchaseFrom", 65 },
            { "HasOriginalBox", 40 },
            // Location
            { "Location", 60 },
            // Notes
            { "Notes", 80 },
            { "Tags", 70 },
            { "Description", 90 }
        };

        for (int i = 0; i < columns.Count; i++)
        {
            grid.Columns[i].Width = widths.GetValueOrDefault(columns[i], 50);
        }
    }

    /// <summary>
    /// Unknown column names appear as their raw names, while GetCellValue leaves their cells empty.
    /// </summary>
    private static string GetColumnHeader(string column) => column switch
    {
        "Thumbnail" => "Photo",
        "RoadName" => "Road Name",
        "RoadNumber" => "Number",
        "ReportingMark" => "Rptg Mark",
        "IdentificationSystem" => "ID System",
        "Type" => "Type",
        "Scale" => "Scale",
        "Era" => "Era",
        "Condition" => "Condition",
        "Manufacturer" => "Manufacturer",
        "Model" => "Model/SKU",
        "ManufacturerSku" => "Mfr SKU",
        "ProductLine" => "Product Line",
        "YearManufactured" => "Year Mfr",
        "Color" => "Color",
        "Weight" => "Weight",
        "WheelArrangement" => "Wheel Arr.",
        "CouplerType" => "Couplers",
        "HasDcc" => "DCC",
        "DccAddress" => "DCC Addr",
        "DecoderType" => "Decoder",
        "HasSound" => "Sound",
        "IsWeathered" => "Weathered",
        "Value" => "Value",
        "PurchasePrice" => "Purch Price",
        "PurchaseDate" => "Purch Date",
        "PurchaseFrom" => "Purchased From",
        "HasOriginalBox" => "Box",
        "Location" => "Location",
        "Notes" => "Notes",
        "Tags" => "Tags",
        "Description" => "Description",
        _ => column
    };

    /// <summary>
    /// Returns text only: the Thumbnail column shows an "[IMG]" marker when the item has a primary
    /// photo, not the image itself. Nulls become empty strings, money uses en-US currency (1234.5
    /// becomes "$1,234.50"), and dates use yyyy-MM-dd.
    /// </summary>
    private static string GetCellValue(
        RollingStock item, string column, Dictionary<Guid, string> photos) => column switch
    {
        "Thumbnail" => photos.ContainsKey(item.Id) ? "[IMG]" : "",  // Photo placeholder
        "RoadName" => item.RoadName ?? "",
        "RoadNumber" => item.RoadNumber ?? "",
        "ReportingMark" => item.ReportingMark ?? "",
        "IdentificationSystem" => item.IdentificationSystem.ToString(),
        "Type" => item.Type.ToString(),
        "Scale" => item.Scale ?? "",
        "Era" => item.Era ?? "",
        "Condition" => item.Condition.ToString(),
        "Manufacturer" => item.Manufacturer ?? "",
        "Model" => item.ModelNumber ?? "",
        "ManufacturerSku" => item.ManufacturerSku ?? "",
        "ProductLine" => item.ProductLine ?? "",
        "YearManufactured" => item.YearManufactured?.ToString() ?? "",
        "Color" => item.Color ?? "",
        "Weight" => item.Weight.HasValue ? $"{item.Weight:F1} oz" : "",
        "WheelArrangement" => item.WheelArrangement ?? "",
        "CouplerType" => item.CouplerType ?? "",
        "HasDcc" => item.HasDcc ? "Yes" : "No",
        "DccAddress" => item.DccAddress ?? "",
        "DecoderType" => item.DecoderBrand ?? "",
        "HasSound" => item.HasSound ? "Yes" : "No",
        "IsWeathered" => item.IsWeathered ? "Yes" : "No",
        "Value" => item.CurrentValue?.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-US")) ?? "",
        "PurchasePrice" => item.PurchasePrice?.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-US")) ?? "",
        "PurchaseDate" => item.PurchaseDate?.ToString("yyyy-MM-dd") ?? "",
        "PurchaseFrom" => item.PurchaseFrom ?? "",
        "HasOriginalBox" => item.HasOriginalBox ?? "",
        "Location" => item.StorageLocation ?? item.Location?.Name ?? "",
        "Notes" => TruncateString(item.Notes, 50),
        "Tags" => item.Tags?.Count > 0 ? string.Join(", ", item.Tags) : "",
        "Description" => TruncateString(item.PublicDescription, 60),
        _ => ""
    };

    /// <summary>
    /// Strings of up to maxLength characters are kept as they are. Longer ones are cut to maxLength
    /// - 3 characters plus "...", so an 80-character note becomes 47 characters and "...", exactly
    /// 50 in all.
    /// </summary>
    private static string TruncateString(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.Length > maxLength ? value[..(maxLength - 3)] + "..." : value;
    }

    /// <summary>
    /// Adds one new page and stacks the enabled sections top to bottom. Each AddSection call adds
    /// 24 points, each AddFieldRow call adds 18, and each section ends with a 10-point gap. All
    /// content is drawn on this single page.
    /// </summary>
    private void AddItemDetailPage(
        PdfDocument document, RollingStock item,
        List<Photo> photos, ItemDetailPrintOptions options)
    {
        var page = document.Pages.Add();
        var graphics = page.Graphics;
        var pageWidth = page.GetClientSize().Width;
        var y = 0f;

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 18, PdfFontStyle.Bold);
        var headingFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);
        var valueFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        // Title
        graphics.DrawString("NorraTia Item Detail Sheet", titleFont,
            new PdfSolidBrush(HeaderBlue), new PointF(0, y));
        y += 25;

        // Date
        graphics.DrawString($"Generated: {DateTime.UtcNow:MMMM d, yyyy}",
            smallFont, PdfBrushes.Gray, new PointF(0, y));
        // After the title and date, y is 45; the rule is drawn there.
        y += 20;

        // QR Code
        if (options.IncludeQrCode)
        {
            // Drawn at the top-right corner independently of y, so the code sits beside the title
            // instead of pushing content down; its text embeds the item id.
            var qrCode = new PdfQRBarcode
            {
                Text = $"https://inventory.example/app/assets/{item.Id}",
                XDimension = 3,
                ErrorCorrectionLevel = PdfErrorCorrectionLevel.Medium
            };
            qrCode.Draw(page, new PointF(pageWidth - 80, 0));
        }

        // Horizontal line
        graphics.DrawLine(new PdfPen(new PdfColor(200, 200, 200), 1),
            new PointF(0, y), new PointF(pageWidth, y));
        // The first section starts at y = 60.
        y += 15;

        // Identification Section
        if (options.ShowIdentification)
        {
            y = AddSection(graphics, "IDENTIFICATION", headingFont, y, pageWidth);
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Road Name", item.RoadName ?? "N/A"),
                ("Road Number", item.RoadNumber ?? "N/A"));
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Type", item.Type.ToString()),
                ("AAR Code", item.AarType ?? "N/A"));
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Scale", item.Scale ?? "N/A"),
                ("Era", item.Era ?? "N/A"));
            y += 10;
        }

        // Manufacturer Section
        if (options.ShowManufacturer)
        {
            y = AddSection(graphics, "MANUFACTURER", headingFont, y, pageWidth);
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Manufacturer", item.Manufacturer ?? "N/A"),
                ("Model/SKU", item.ModelNumber ?? "N/A"));
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Product Line", item.ProductLine ?? "N/A"),
                ("Year Manufactured", item.YearManufactured?.ToString() ?? "N/A"));
            y += 10;
        }

        // Physical Details Section
        if (options.ShowPhysicalDetails)
        {
            y = AddSection(graphics, "PHYSICAL DETAILS", headingFont, y, pageWidth);
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Condition", item.Condition.ToString()),
                ("Coupler Type", item.CouplerType ?? "N/A"));
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("DCC Status", item.HasDcc ? "Yes" : "No"),
                ("DCC Address", item.DccAddress ?? "N/A"));
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Sound Equipped", item.HasSound ? "Yes" : "No"),
                ("Decoder", item.DecoderBrand ?? "N/A"));
            y += 10;
        }

        // Valuation Section
        if (options.ShowValuation)
        {
            y = AddSection(graphics, "VALUATION", headingFont, y, pageWidth);
            // Unlike the list grid, currency here follows the current culture.
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Purchase Date", item.PurchaseDate?.ToString("MMM d, yyyy") ?? "N/A"),
                ("Purchase Price", item.PurchasePrice?.ToString("C") ?? "N/A"));
            // Missing values count as zero. Appreciation is the percent change from purchase
            // price: bought at 40 and now worth 50 gives (50 - 40) / 40 × 100 = 25.0%. With no
            // purchase price, or a price of 0, it shows 0.0% and avoids dividing by zero.
            var currentValue = item.CurrentValue ?? 0;
            var purchasePrice = item.PurchasePrice ?? 0;
            var appreciation = purchasePrice > 0
                ? ((currentValue - purchasePrice) / purchasePrice) * 100
                : 0;
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Current Value", currentValue.ToString("C")),
                ("Appreciation", $"{appreciation:F1}%"));
            y += 10;
        }

        // Location & Status
        if (options.ShowLocation)
        {
            y = AddSection(graphics, "LOCATION & STATUS", headingFont, y, pageWidth);
            // As in the list grid, the free-text storage location takes precedence over the linked
            // Location's name.
            y = AddFieldRow(graphics, labelFont, valueFont, y,
                ("Storage Location", item.StorageLocation ?? item.Location?.Name ?? "N/A"),
                ("Status", item.Status.ToString()));
            y += 10;
        }

        // Notes
        if (options.ShowNotes && !string.IsNullOrEmpty(item.Notes))
        {
            y = AddSection(graphics, "NOTES", headingFont, y, pageWidth);
            // Notes wrap inside a rectangle as wide as the page and 100 points tall.
            graphics.DrawString(item.Notes, valueFont, PdfBrushes.Black,
                new RectangleF(0, y, pageWidth, 100));
            y += 50;
        }

        // Footer
        var footerY = page.GetClientSize().Height - 30;
        // The footer sits 30 points above the bottom of the client area, with a rule 5 points
        // above it.
        graphics.DrawLine(new PdfPen(new PdfColor(200, 200, 200), 1),
            new PointF(0, footerY - 5), new PointF(pageWidth, footerY - 5));
        // Uses PublicId when present; otherwise uses the first 8 characters of the Guid's default
        // string form.
        var idText = $"Item ID: {item.PublicId ?? item.Id.ToString()[..8]}";
        graphics.DrawString(idText, smallFont, PdfBrushes.Gray, new PointF(0, footerY));

        // Verification hash
        if (options.IncludeVerificationHash)
        {
            var hash = ComputeVerificationHash(item);
            var verifyText = $"Verified ✓  Hash: {hash}";
            // Placed 150 points in from the right edge of the client area.
            graphics.DrawString(verifyText, smallFont, PdfBrushes.Gray,
                new PointF(pageWidth - 150, footerY));
        }
    }

    /// <summary>
    /// Draws a grey heading, puts a thin rule 16 points below it, and returns a y 8 points past the
    /// rule, 24 points in all.
    /// </summary>
    private static float AddSection(
        PdfGraphics graphics, string title, PdfFont font, float yPosition, float pageWidth)
    {
        graphics.DrawString(title, font, new PdfSolidBrush(DarkGray), new PointF(0, yPosition));
        yPosition += 16;
        graphics.DrawLine(new PdfPen(new PdfColor(220, 220, 220), 0.5f),
            new PointF(0, yPosition), new PointF(pageWidth, yPosition));
        yPosition += 8;
        return yPosition;
    }

    /// <summary>
    /// Draws two label/value pairs on one line, with labels at x 0 and 250 and each value 90 points
    /// to the right of its label. Returns y advanced by 18.
    /// </summary>
    private static float AddFieldRow(
        PdfGraphics graphics, PdfFont labelFont, PdfFont valueFont,
        float yPosition, (string Label, string Value) field1, (string Label, string Value) field2)
    {
        float col1X = 0;
        float col2X = 250;

        graphics.DrawString($"{field1.Label}:", labelFont, PdfBrushes.Black, new PointF(col1X, yPosition));
        graphics.DrawString(field1.Value, valueFont, PdfBrushes.Black, new PointF(col1X + 90, yPosition));

        graphics.DrawString($"{field2.Label}:", labelFont, PdfBrushes.Black, new PointF(col2X, yPosition));
        graphics.DrawString(field2.Value, valueFont, PdfBrushes.Black, new PointF(col2X + 90, yPosition));

        return yPosition + 18;
    }

    /// <summary>
    /// Concatenates id, road name, road number, current value and CreatedAt in round-trip format,
    /// then hashes the UTF-8 bytes with SHA-256. Keeps the first 8 hex characters (4 bytes) in
    /// lower case. A change to any of these fields changes the result; null fields add no text, and
    /// the value's text follows the current culture.
    /// </summary>
    private static string ComputeVerificationHash(RollingStock item)
    {
        var data = $"{item.Id}{item.RoadName}{item.RoadNumber}{item.CurrentValue}{item.CreatedAt:O}";
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(data));
        return Convert.ToHexString(bytes)[..8].ToLowerInvariant();
    }

    #endregion
}
