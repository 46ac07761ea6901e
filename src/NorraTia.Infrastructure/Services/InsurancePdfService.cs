/*
 * Builds insurance documentation PDFs for model railroad rolling stock with Syncfusion and returns
 * each saved document as a byte array. There are three public entry points: a one-item report, a
 * fixed-layout collection report, and a collection report driven by InsuranceReportOptions that
 * filters and sorts the items first. Each one creates a document with 1-inch margins and appends
 * pages section by section. The private Draw helpers place text and grids at explicit coordinates
 * from a running y offset measured from the top of the page's client area. Footers are stamped on
 * every page only after all sections have run, so page totals include pages added by grid
 * pagination and by the photo gallery. Totals, rankings and groupings value an item at its current
 * value, then its purchase price, then zero. The gallery reads photo rows through the EF Core
 * context and downloads the image bytes through the storage service.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Graphics;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Each instance builds its own fonts and brushes when it is created and reuses them for every
/// report it generates. The three public Generate methods share only those objects and the static
/// font byte cache.
/// </summary>
public class InsurancePdfService : IInsurancePdfService
{
    /// <summary>
    /// Used only by the photo gallery, to fetch image bytes for the photo URLs selected from the
    /// database.
    /// </summary>
    private readonly IStorageService _storageService;
    /// <summary>
    /// Used only to query photo rows for the gallery. No entity is tracked or written.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<InsurancePdfService> _logger;

    /// <summary>
    /// Culture used for all currency and percentage formatting in generated PDFs.
    /// Insurance reports are produced for US customers and must use US currency formatting
    /// regardless of the server's current culture.
    /// </summary>
    private static readonly CultureInfo UsCulture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Shared by both appendix variants, which wrap it to the page width inside a 60pt-tall box
    /// under the "Valuation Methodology" label.
    /// </summary>
    private const string ValuationMethodology = "Replacement Value - The cost to replace items with similar quality, condition, " +
        "and characteristics in the current retail market. Values are based on recent comparable " +
        "sales data, manufacturer suggested retail prices, and condition adjustments.";

    /// <summary>
    /// Drawn in the 9pt small font, inset 10pt inside an 80pt shaded box in both appendix variants.
    /// </summary>
    private const string LimitingConditions = "This report is prepared for insurance documentation purposes only. " +
        "Values represent replacement cost estimates and may differ from fair market value or " +
        "liquidation value. The preparer makes no guarantee of accuracy and recommends professional " +
        "appraisal for items exceeding $5,000 individual value. Photos and descriptions are provided by " +
        "the collection owner.";

    /// <summary>
    /// Printed at the top of the certification box. The document id, effective date and generator
    /// lines follow at fixed offsets below it.
    /// </summary>
    private const string CertificationStatement = "I certify that to the best of my knowledge the information contained in this report " +
        "is accurate and complete as of the effective date shown.";

    public InsurancePdfService(
        IStorageService storageService,
        IApplicationDbContext context,
        ILogger<InsurancePdfService> logger)
    {
        _storageService = storageService;
        _context = context;
        _logger = logger;
    }

    #region Embedded Fonts

    // Open Sans Regular and Semibold, embedded as project resources and
    // loaded once on first use so generation does not depend on fonts
    // installed on the host.
    private static readonly object _fontLock = new();
    /// <summary>
    /// Stays null until the first bold or regular font is needed. After that the same array is
    /// returned for the life of the process and is never replaced.
    /// </summary>
    private static byte[]? _regularFontBytes;
    private static byte[]? _semiboldFontBytes;

    /// <summary>
    /// Reads an entire embedded resource into a new byte array on every call and caches nothing
    /// itself; the two font properties below do the caching. It throws InvalidOperationException
    /// when no resource name matches or the matching stream cannot be opened, and that exception
    /// reaches whoever first asked for the font.
    /// </summary>
    private static byte[] LoadEmbeddedFont(string fileName)
    {
        var assembly = typeof(InsurancePdfService).Assembly;
        // The resource is found by file-name suffix because the manifest name carries the
        // assembly's namespace prefix. If several resources end with the same name, the first one
        // wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Embedded font resource '{fileName}' was not found in {assembly.FullName}.");

        // GetManifestResourceStream returns null when the name cannot be opened, and the ?? turns
        // that into a descriptive exception instead of a later null dereference.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Failed to open embedded font stream '{resourceName}'.");
        // Copying into memory lets the resource stream be closed at once while the bytes stay
        // available for every later font instance.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Backing accessor for the regular face. It is used for every non-bold style, including the
    /// italic note text on the valuation pages.
    /// </summary>
    private static byte[] RegularFontBytes
    {
        get
        {
            // Double-checked lazy load. The unlocked read covers the common case, and the ??=
            // inside the lock makes sure the resource is read at most once even when several
            // threads race on first use.
            if (_regularFontBytes is not null) return _regularFontBytes;
            lock (_fontLock)
            {
                return _regularFontBytes ??= LoadEmbeddedFont("OpenSans-Regular.ttf");
            }
        }
    }

    /// <summary>
    /// Same double-checked pattern as RegularFontBytes and the same _fontLock. A thread loading one
    /// face on first use therefore briefly blocks a thread loading the other.
    /// </summary>
    private static byte[] SemiboldFontBytes
    {
        get
        {
            if (_semiboldFontBytes is not null) return _semiboldFontBytes;
            lock (_fontLock)
            {
                return _semiboldFontBytes ??= LoadEmbeddedFont("OpenSans-Semibold.ttf");
            }
        }
    }

    /// <summary>
    /// Used both for the instance font fields and inline by the drawing methods for one-off sizes.
    /// Each call builds a fresh PdfTrueTypeFont, for example MakeFont(18f, PdfFontStyle.Bold) for
    /// the cover banner, which reads the Semibold bytes.
    /// </summary>
    private static PdfFont MakeFont(float size, PdfFontStyle style = PdfFontStyle.Regular)
    {
        // Any style that includes Bold uses the Semibold file. All other styles, including Italic,
        // use the Regular file and rely on the style flag.
        var bytes = (style & PdfFontStyle.Bold) == PdfFontStyle.Bold
            ? SemiboldFontBytes
            : RegularFontBytes;
        // Every font gets its own read-only stream over the shared cached bytes, so the static
        // array is never changed.
        return new PdfTrueTypeFont(new MemoryStream(bytes, writable: false), size, style);
    }

    /// <summary>
    /// These fields are built when the service is created, so a missing font resource makes
    /// construction throw instead of failing later in the middle of a report.
    /// </summary>
    private readonly PdfFont _titleFont = MakeFont(20, PdfFontStyle.Bold);
    /// <summary>
    /// Section titles such as "Executive Summary" and "Valuation Summary" use this 16pt bold face.
    /// </summary>
    private readonly PdfFont _sectionFont = MakeFont(16, PdfFontStyle.Bold);
    private readonly PdfFont _headerFont = MakeFont(24, PdfFontStyle.Bold);
    private readonly PdfFont _subHeaderFont = MakeFont(12, PdfFontStyle.Regular);
    /// <summary>
    /// Bold 10pt face for labels, small headings and the inventory header cells. DrawLabelValue
    /// pairs it with _valueFont.
    /// </summary>
    private readonly PdfFont _labelFont = MakeFont(10, PdfFontStyle.Bold);
    private readonly PdfFont _valueFont = MakeFont(10);
    /// <summary>
    /// The 9pt face is used for footers, disclaimers, the verification block and gallery
    /// sub-captions.
    /// </summary>
    private readonly PdfFont _smallFont = MakeFont(9);
    private readonly PdfFont _footerFont = MakeFont(10);

    // Shared brushes reused across drawing calls
    private readonly PdfBrush _blueDark = new PdfSolidBrush(Color.FromArgb(30, 64, 128));
    /// <summary>
    /// Forest-green brush for highlighted money amounts and non-negative appreciation.
    /// </summary>
    private readonly PdfBrush _greenDark = new PdfSolidBrush(Color.FromArgb(34, 139, 34));
    private readonly PdfBrush _grayDark = new PdfSolidBrush(Color.Gray);

    #endregion

    /// <summary>
    /// Lays out one item in a fixed order: header, title, details, optional valuation box, then a
    /// second page for maintenance history when the item has records. Page numbers are added last.
    /// The awaited Task.FromResult completes immediately, so the method runs synchronously. The
    /// cancellation token is never checked.
    /// </summary>
    public async Task<byte[]> GenerateSingleItemReportAsync(
        RollingStock item,
        bool includePhotos,
        bool includeValuations,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Generating insurance PDF for {ReportingMark} {RoadNumber}",
            item.ReportingMark,
            item.RoadNumber);

        // The document is disposed when the method returns, after Save has copied it into the
        // memory stream.
        using var document = new PdfDocument();

        document.PageSettings.Size = PdfPageSize.Letter;
        // On Letter (612x792pt) the 72pt margins leave a 468x648pt client area. That is the width
        // and height GetClientSize reports to the layout code below.
        document.PageSettings.Margins.All = 72; // 1 inch margins

        var page = document.Pages.Add();
        var g = page.Graphics;
        // All horizontal positions on this page are computed from this client width, for example
        // the title centred at pageWidth / 2.
        var pageWidth = page.GetClientSize().Width;
        // Running vertical position in points from the top of the client area. Each helper takes
        // it and returns where the next block should begin.
        var y = 0f;

        // Header
        y = DrawHeader(g, pageWidth, y);
        // The 20pt gap keeps the title clear of the header's second line, which sits 28pt below
        // the header top.
        y += 20;

        // Title
        g.DrawString("Insurance Documentation Report", _titleFont, _blueDark, 
            new PointF(pageWidth / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        // 40pt covers the 20pt title font plus spacing before the item details.
        y += 40;

        // Item Details
        y = DrawItemDetails(g, item, pageWidth, y);

        // Valuation Section
        if (includeValuations && item.CurrentValue.HasValue)
        {
            // A 30pt gap separates the valuation box from the details. The section is drawn only
            // when a current value exists, so an item valued only by purchase price gets no
            // valuation section.
            y += 30;
            y = DrawValuationSection(g, item, pageWidth, y);
        }

        // Maintenance Section
        if (item.MaintenanceRecords?.Any() == true)
        {
            // Maintenance history always starts on its own page at y = 0, whatever space is left
            // on the first page. This check also guarantees the non-null MaintenanceRecords that
            // DrawMaintenanceSection relies on.
            var maintenancePage = document.Pages.Add();
            y = DrawMaintenanceSection(maintenancePage.Graphics, item, pageWidth, 0);
        }

        // Footer with page numbers
        foreach (PdfPage p in document.Pages)
        {
            // IndexOf is zero-based, so the first page is numbered 1.
            var pageNum = document.Pages.IndexOf(p) + 1;
            p.Graphics.DrawString($"{pageNum} / {document.Pages.Count}", _footerFont,
                PdfBrushes.Gray, 
                new PointF(p.GetClientSize().Width / 2, p.GetClientSize().Height - 20),
                new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        }

        // The document is written into memory and returned as bytes. Nothing is written to disk or
        // to storage.
        using var stream = new MemoryStream();
        document.Save(stream);
        return await Task.FromResult(stream.ToArray());
    }

    /// <summary>
    /// Builds the fixed collection report in this order: cover, executive summary, breakdowns,
    /// inventory list (which may span several pages), optional valuation summary, optional photo
    /// gallery, and appendix. Footers are added last. includedColumns is passed through unchanged
    /// to the inventory list.
    /// </summary>
    public async Task<byte[]> GenerateCollectionReportAsync(
        Organization organization,
        List<RollingStock> rollingStocks,
        bool includePhotos,
        bool includeValuations,
        IReadOnlyList<string>? includedColumns = null,
        CancellationToken cancellationToken = default)
    {
        // Only the organization name is logged here, not the item count.
        _logger.LogInformation(
            "Generating collection insurance PDF for {Organization}",
            organization.Name);

        // Professional documentation metadata
        var effectiveDate = DateTime.UtcNow;
        // Generated once and passed to the cover, appendix and every footer, so all of them print
        // the same id.
        var documentId = GenerateDocumentId();
        // Each item is valued at its current value, then its purchase price, then 0. The same rule
        // is used for the totals, the rankings and the breakdowns throughout the report.
        var totalValue = rollingStocks.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);

        // Disposed at the end of the method, after the document has been saved into memory.
        using var document = new PdfDocument();

        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 72; // 1 inch margins

        // Page 1: Cover Page
        var coverPage = document.Pages.Add();
        // Each fixed section gets a fresh page, and its helper starts drawing at the top of that
        // page.
        var coverG = coverPage.Graphics;
        var coverWidth = coverPage.GetClientSize().Width;
        // The cover receives only the item count and the precomputed total, not the items
        // themselves.
        DrawCoverPage(coverG, organization, rollingStocks.Count, totalValue, 
            effectiveDate, documentId, coverWidth);

        // Page 2: Executive Summary
        var summaryPage = document.Pages.Add();
        var summaryG = summaryPage.Graphics;
        var summaryWidth = summaryPage.GetClientSize().Width;
        DrawExecutiveSummary(summaryG, organization, rollingStocks, summaryWidth);

        // Page 3: Collection Summary (Type/Scale/Condition breakdowns)
        var breakdownPage = document.Pages.Add();
        var breakdownG = breakdownPage.Graphics;
        var breakdownWidth = breakdownPage.GetClientSize().Width;
        // Starts at y = 0 on the new page. The y offset the helper returns is not used by this
        // method.
        DrawCollectionSummary(breakdownG, organization, rollingStocks, breakdownWidth, 0);

        // Page 4: Detailed Inventory List
        var inventoryPage = document.Pages.Add();
        // Grid pagination can append more pages right after this one. Later Pages.Add calls then
        // land after that overflow, which keeps the valuation, gallery and appendix pages in
        // order.
        DrawInventoryList(inventoryPage, rollingStocks, includedColumns);

        // Page 5: Valuation Summary
        if (includeValuations)
        {
            var valuationPage = document.Pages.Add();
            // The valuation page is added only when valuations are requested. The appendix and
            // footers that follow still use the same documentId either way.
            DrawValuationSummary(valuationPage.Graphics, rollingStocks, 
                valuationPage.GetClientSize().Width);
        }

        // Page 6+: Photo Gallery
        if (includePhotos)
        {
            // The gallery adds its own pages directly to the document. It may add none when no
            // photos are found or none can be downloaded.
            await DrawPhotoGalleryAsync(document, rollingStocks, cancellationToken);
        }

        // Final Page: Appendix (Valuation Methodology & Limiting Conditions)
        var appendixPage = document.Pages.Add();
        // The appendix is added after every other section, so it is always the last page, before
        // the footers are stamped.
        var appendixG = appendixPage.Graphics;
        var appendixWidth = appendixPage.GetClientSize().Width;
        DrawAppendix(appendixG, effectiveDate, documentId, appendixWidth);

        // Apply headers and footers to all pages
        foreach (PdfPage p in document.Pages)
        {
            var pageNum = document.Pages.IndexOf(p) + 1;
            // Runs after all sections, so document.Pages.Count is the final total, for example
            // "Page 3 of 9".
            DrawPageFooter(p.Graphics, pageNum, document.Pages.Count, documentId, p.GetClientSize());
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        // The byte array is a copy of the stream contents, so the caller keeps it after both the
        // stream and the document are disposed.
        return stream.ToArray();
    }

    /// <summary>
    /// Each call returns a fresh id. Callers call it once per report and reuse the value so that
    /// cover, appendix and footers agree.
    /// </summary>
    private string GenerateDocumentId()
    {
        // Builds an id from the UTC date plus 8 hex characters of a new GUID, for example
        // RSP-20250101-3F2A9C1B. Ids are not checked for uniqueness.
        return $"RSP-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..8].ToUpper()}";
    }

    /// <summary>
    /// Draws the cover as stacked blocks at fixed offsets: branding, blue title banner,
    /// intended-use line, owner box, summary box, report details box and verification note. The y
    /// offset only moves forward. Nothing is measured, so a long organization name is not wrapped.
    /// </summary>
    private void DrawCoverPage(PdfGraphics g, Organization organization, int itemCount, decimal totalValue, 
        DateTime effectiveDate, string documentId, float pageWidth)
    {
        // The cover always starts at the top of the page's client area.
        var y = 0f;

        // Header
        g.DrawString("NorraTia", _headerFont, _blueDark, 
            new PointF(pageWidth / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        y += 35;

        g.DrawString("Model Railroad Collection Management", _subHeaderFont, _grayDark, 
            new PointF(pageWidth / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        // The 50pt advance leaves a gap below the 12pt subtitle before the banner.
        y += 50;

        // Document type banner
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(30, 64, 128)), 
            new RectangleF(0, y, pageWidth, 40));
        // White text sits 10pt inside the 40pt dark banner drawn just above, so it appears centred
        // in the bar.
        g.DrawString("INSURANCE DOCUMENTATION REPORT", MakeFont(18f, PdfFontStyle.Bold), 
            PdfBrushes.White, new PointF(pageWidth / 2, y + 10), 
            new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        y += 60;

        // Intended use statement
        g.DrawString("Intended Use: Insurance coverage documentation and claims support", 
            _smallFont, _grayDark, new PointF(pageWidth / 2, y), 
            new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        y += 30;

        // Collection Owner Info
        g.DrawString("COLLECTION OWNER", _labelFont, _blueDark, 
            new PointF(0, y));
        y += 20;
        
        // The fill is drawn first and the outline second, so the light-gray border stays visible
        // on top of the shaded box.
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), 
            new RectangleF(0, y, pageWidth, 80));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 80));
        
        // Owner lines use fixed offsets: name at +12, type at +32, email at +48 and phone at +64.
        // A missing email leaves its line blank while the phone keeps its slot.
        g.DrawString(organization.Name, MakeFont(14f, PdfFontStyle.Bold), 
            PdfBrushes.Black, new PointF(15, y + 12));
        g.DrawString(organization.Type.ToString(), _valueFont, 
            _grayDark, new PointF(15, y + 32));
        if (!string.IsNullOrEmpty(organization.Email))
            g.DrawString($"Email: {organization.Email}", _valueFont, 
                PdfBrushes.Black, new PointF(15, y + 48));
        if (!string.IsNullOrEmpty(organization.Phone))
            g.DrawString($"Phone: {organization.Phone}", _valueFont, 
                PdfBrushes.Black, new PointF(15, y + 64));
        // Moves past the 80pt box plus a 20pt gap.
        y += 100;

        // Collection Summary
        g.DrawString("COLLECTION SUMMARY", _labelFont, _blueDark, 
            new PointF(0, y));
        y += 20;
        
        // Light-green fill marks the value summary box.
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 255, 230)), 
            new RectangleF(0, y, pageWidth, 60));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 60));
        
        g.DrawString($"Total Items: {itemCount}", MakeFont(12f, PdfFontStyle.Bold), 
            PdfBrushes.Black, new PointF(15, y + 12));
        // en-US currency format: a total of 12345.6 prints as "$12,345.60".
        g.DrawString($"Total Replacement Value: {totalValue.ToString("C", UsCulture)}", 
            MakeFont(16f, PdfFontStyle.Bold), _greenDark, new PointF(15, y + 32));
        y += 80;

        // Document Details
        g.DrawString("REPORT DETAILS", _labelFont, _blueDark, 
            new PointF(0, y));
        y += 20;
        
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), 
            new RectangleF(0, y, pageWidth, 80));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 80));
        
        // Report Date takes a new UtcNow reading, while Effective Date uses the value passed in.
        // Month names come from the thread's current culture, because no culture is given to these
        // ToString calls.
        DrawLabelValue(g, "Report Date:", DateTime.UtcNow.ToString("MMMM dd, yyyy"), 15, y + 12);
        DrawLabelValue(g, "Effective Date:", effectiveDate.ToString("MMMM dd, yyyy"), 15, y + 28);
        DrawLabelValue(g, "Document ID:", documentId, 15, y + 44);
        DrawLabelValue(g, "Valuation Type:", "Replacement Value (Insurance)", 15, y + 60);
        y += 100;

        // Verification Note
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 248, 220)), 
            new RectangleF(0, y, pageWidth, 40));
        // The verification address is built from the document id and centred inside the 40pt
        // pale-yellow strip.
        g.DrawString($"This document may be verified at: https://verify.example/verify/{documentId}", 
            _smallFont, _grayDark, new PointF(pageWidth / 2, y + 14), 
            new PdfStringFormat { Alignment = PdfTextAlignment.Center });
    }

    /// <summary>
    /// Fills one page with three tables: the ten most valuable items, counts and values by scale,
    /// and counts and values by condition. Tables are positioned by estimated heights, not measured
    /// ones.
    /// </summary>
    private void DrawExecutiveSummary(PdfGraphics g, Organization organization, 
        List<RollingStock> items, float pageWidth)
    {
        var y = 0f;
        
        g.DrawString("Executive Summary", _sectionFont, _blueDark, new PointF(0, y));
        y += 35;
        
        // Top 10 most valuable items
        g.DrawString("Top 10 Most Valuable Items", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // LINQ ordering is stable, so items with equal value keep their input order. For values
        // 500, 300, 500 the ranking is first 500, second 500, then 300.
        var topItems = items
            .OrderByDescending(i => i.CurrentValue ?? i.PurchasePrice ?? 0)
            .Take(10)
            .ToList();
        
        // Five columns and one header row. The column widths are left to the grid's defaults.
        var grid = new PdfGrid();
        grid.Columns.Add(5);
        grid.Headers.Add(1);
        
        grid.Headers[0].Cells[0].Value = "#";
        grid.Headers[0].Cells[1].Value = "Item";
        grid.Headers[0].Cells[2].Value = "Manufacturer";
        grid.Headers[0].Cells[3].Value = "Condition";
        grid.Headers[0].Cells[4].Value = "Value";
        
        for (int i = 0; i < topItems.Count; i++)
        {
            var item = topItems[i];
            var row = grid.Rows.Add();
            // The rank column is 1-based, so the most valuable item shows "1".
            row.Cells[0].Value = (i + 1).ToString();
            // Identifies the item by reporting mark and road number, unlike the inventory list,
            // which shows the road name.
            row.Cells[1].Value = $"{item.ReportingMark} {item.RoadNumber}";
            row.Cells[2].Value = item.Manufacturer ?? "Unknown";
            row.Cells[3].Value = GetConditionDisplayName(item.Condition);
            row.Cells[4].Value = (item.CurrentValue ?? item.PurchasePrice ?? 0).ToString("C", UsCulture);
        }
        
        grid.Draw(g, new PointF(0, y));
        // The vertical advance is an estimate of 18pt per row, counting the header plus one spare
        // row, and 30pt of spacing. The grid's real drawn height is not used, so tall rows can
        // overlap the next table.
        y += (topItems.Count + 2) * 18 + 30;
        
        // Collection by scale
        g.DrawString("Collection by Scale", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // Groups on the raw Scale string with the default comparer, so scale strings that differ
        // only in letter case form separate rows. Groups with equal counts keep the order in which
        // their first item appears.
        var scaleGroups = items
            .GroupBy(i => i.Scale)
            .OrderByDescending(grp => grp.Count())
            .ToList();
        
        var scaleGrid = new PdfGrid();
        scaleGrid.Columns.Add(3);
        scaleGrid.Headers.Add(1);
        scaleGrid.Headers[0].Cells[0].Value = "Scale";
        scaleGrid.Headers[0].Cells[1].Value = "Count";
        scaleGrid.Headers[0].Cells[2].Value = "Total Value";
        
        foreach (var scaleGrp in scaleGroups)
        {
            // Each group's total uses the same current-then-purchase-then-zero fallback as the
            // cover total, so the scale rows add up to that total.
            var scaleValue = scaleGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
            var row = scaleGrid.Rows.Add();
            // The group key is the scale string itself and goes into the cell without a display
            // mapping.
            row.Cells[0].Value = scaleGrp.Key;
            row.Cells[1].Value = scaleGrp.Count().ToString();
            row.Cells[2].Value = scaleValue.ToString("C", UsCulture);
        }
        
        scaleGrid.Draw(g, new PointF(0, y));
        // Applies the same per-row height estimate as the top-items table.
        y += (scaleGroups.Count + 2) * 18 + 30;
        
        // Condition breakdown
        g.DrawString("Condition Distribution", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // Groups on the enum value. Each row's label then goes through GetConditionDisplayName, so
        // an unmapped value shows as "Unknown".
        var conditionGroups = items
            .GroupBy(i => i.Condition)
            .OrderByDescending(grp => grp.Count())
            .ToList();
        
        var conditionGrid = new PdfGrid();
        conditionGrid.Columns.Add(3);
        conditionGrid.Headers.Add(1);
        conditionGrid.Headers[0].Cells[0].Value = "Condition";
        conditionGrid.Headers[0].Cells[1].Value = "Count";
        conditionGrid.Headers[0].Cells[2].Value = "Total Value";
        
        foreach (var conditionGrp in conditionGroups)
        {
            var conditionValue = conditionGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
            var row = conditionGrid.Rows.Add();
            row.Cells[0].Value = GetConditionDisplayName(conditionGrp.Key);
            row.Cells[1].Value = conditionGrp.Count().ToString();
            row.Cells[2].Value = conditionValue.ToString("C", UsCulture);
        }
        
        // This is the last table on the page, so y is not advanced afterwards.
        conditionGrid.Draw(g, new PointF(0, y));
    }

    /// <summary>
    /// Writes the closing page with every block always present: methodology, type of value,
    /// limiting conditions, market data sources and certification. Each block sits at a fixed
    /// offset below the previous one.
    /// </summary>
    private void DrawAppendix(PdfGraphics g, DateTime effectiveDate, string documentId, float pageWidth)
    {
        var y = 0f;
        
        g.DrawString("Appendix: Valuation Methodology & Limiting Conditions", 
            _sectionFont, _blueDark, new PointF(0, y));
        y += 35;
        
        // Valuation Methodology
        g.DrawString("Valuation Methodology", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // Drawing into a rectangle makes the text wrap at the page width. The next block starts
        // 70pt lower whatever height the wrapped text actually needs.
        g.DrawString(ValuationMethodology, _valueFont, PdfBrushes.Black, 
            new RectangleF(0, y, pageWidth, 60), new PdfStringFormat());
        y += 70;
        
        g.DrawString("Type of Value", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // Defined locally here. The options-driven appendix carries its own copy of the same
        // sentence.
        var valueType = "Replacement Value: The estimated cost to replace items with comparable " +
            "items of similar quality, age, origin, and condition, purchased through appropriate " +
            "retail channels, within a reasonable time frame.";
        
        g.DrawString(valueType, _valueFont, PdfBrushes.Black, 
            new RectangleF(0, y, pageWidth, 50), new PdfStringFormat());
        y += 60;
        
        // Limiting Conditions
        g.DrawString("Assumptions and Limiting Conditions", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // The pale-yellow box is drawn before the text, so the text appears on top of it.
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 248, 220)), 
            new RectangleF(0, y, pageWidth, 80));
        
        g.DrawString(LimitingConditions, _smallFont, PdfBrushes.Black, 
            new RectangleF(10, y + 10, pageWidth - 20, 70), new PdfStringFormat());
        y += 100;
        
        // Data Sources
        g.DrawString("Market Data Sources", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // Five fixed bullet lines spaced 14pt apart. The list is literal text and reads no item
        // data.
        var sources = new[]
        {
            "• Recent eBay completed sales for comparable items",
            "• Manufacturer suggested retail prices (MSRP)",
            "• Model railroad dealer price lists and catalogs",
            "• Train show and swap meet transaction data",
            "• Collector price guides (Greenberg's, Kalmbach)"
        };
        
        foreach (var source in sources)
        {
            g.DrawString(source, _valueFont, PdfBrushes.Black, 
                new PointF(10, y));
            y += 14;
        }
        // After the five 14pt lines, the extra 26pt makes a 40pt gap before the certification
        // heading.
        y += 26;
        
        // Certification
        g.DrawString("Certification", _labelFont, PdfBrushes.Black, 
            new PointF(0, y));
        y += 20;
        
        // The 100pt box holds the statement in its top 40pt and three detail lines at +50, +66 and
        // +82.
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), 
            new RectangleF(0, y, pageWidth, 100));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 100));
        
        g.DrawString(CertificationStatement, _smallFont, PdfBrushes.Black, 
            new RectangleF(10, y + 10, pageWidth - 20, 40), new PdfStringFormat());
        
        g.DrawString($"Document ID: {documentId}", _valueFont, 
            PdfBrushes.Black, new PointF(10, y + 50));
        // The effective date is formatted here by string interpolation, which also uses the
        // current culture.
        g.DrawString($"Effective Date: {effectiveDate:MMMM dd, yyyy}", _valueFont, 
            PdfBrushes.Black, new PointF(10, y + 66));
        g.DrawString($"Generated by: NorraTia Automated Valuation System", _valueFont, 
            PdfBrushes.Black, new PointF(10, y + 82));
    }

    private void DrawPageFooter(PdfGraphics g, int pageNum, int totalPages, string documentId, SizeF pageSize)
    {
        var y = pageSize.Height - 30;
        
        g.DrawString($"Doc: {documentId}", _smallFont, PdfBrushes.Gray, 
            new PointF(0, y));
        
        g.DrawString($"Page {pageNum} of {totalPages}", _footerFont, PdfBrushes.Gray, 
            new PointF(pageSize.Width / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        
        g.DrawString("CONFIDENTIAL", _smallFont, PdfBrushes.Gray, 
            new PointF(pageSize.Width, y), new PdfStringFormat { Alignment = PdfTextAlignment.Right });
    }

    /// <summary>
    /// Draws a two-line brand block at the left and the generation date and time in a column 120pt
    /// in from the right. Returns y + 60 so the caller continues below it.
    /// </summary>
    private float DrawHeader(PdfGraphics g, float pageWidth, float y)
    {
        g.DrawString("NorraTia", _headerFont, _blueDark, 
            new PointF(0, y));
        g.DrawString("Model Railroad Inventory Management", _subHeaderFont, _grayDark, 
            new PointF(0, y + 28));
        
        // The date and time lines each read UtcNow separately, so they can straddle midnight.
        g.DrawString($"Generated: {DateTime.UtcNow:yyyy-MM-dd}", _valueFont, 
            PdfBrushes.Black, new PointF(pageWidth - 120, y));
        g.DrawString($"Time: {DateTime.UtcNow:HH:mm} UTC", _valueFont, 
            PdfBrushes.Black, new PointF(pageWidth - 120, y + 14));

        return y + 60;
    }

    /// <summary>
    /// Draws the details as two columns of label/value pairs, 16pt per row, followed by wrapped
    /// notes when present. Returns the y at which the next section should start.
    /// </summary>
    private float DrawItemDetails(PdfGraphics g, RollingStock item, float pageWidth, float y)
    {
        g.DrawString("Item Details", _sectionFont, _blueDark, new PointF(0, y));
        y += 25;

        var leftX = 0f;
        // On a 468pt-wide client area the right column starts at 234pt.
        var rightX = pageWidth / 2;
        var rowHeight = 16f;

        // ReportingMark is passed as is, while the other text fields fall back to "N/A" when null.
        DrawLabelValue(g, "Reporting Mark:", item.ReportingMark, leftX, y);
        DrawLabelValue(g, "Type:", GetTypeDisplayName(item.Type), rightX, y);
        y += rowHeight;

        DrawLabelValue(g, "Road Number:", item.RoadNumber ?? "N/A", leftX, y);
        // The purchase date uses an invariant numeric pattern, for example "2021-03-14".
        DrawLabelValue(g, "Purchase Date:", item.PurchaseDate?.ToString("yyyy-MM-dd") ?? "N/A", rightX, y);
        y += rowHeight;

        DrawLabelValue(g, "Road Name:", item.RoadName ?? "N/A", leftX, y);
        DrawLabelValue(g, "Purchase Price:", item.PurchasePrice?.ToString("C", UsCulture) ?? "N/A", rightX, y);
        y += rowHeight;

        DrawLabelValue(g, "Model:", item.ModelName ?? "N/A", leftX, y);
        DrawLabelValue(g, "Current Value:", item.CurrentValue?.ToString("C", UsCulture) ?? "N/A", rightX, y);
        y += rowHeight;

        DrawLabelValue(g, "Manufacturer:", item.Manufacturer ?? "N/A", leftX, y);
        DrawLabelValue(g, "Condition:", GetConditionDisplayName(item.Condition), rightX, y);
        y += rowHeight;

        // Scale sits alone on the last row. The extra 10pt then separates the grid from the notes.
        DrawLabelValue(g, "Scale:", item.Scale, leftX, y);
        y += rowHeight + 10;

        // An empty or null note skips the whole Notes block, including its heading.
        if (!string.IsNullOrEmpty(item.Notes))
        {
            g.DrawString("Notes", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 16;
            // Notes wrap within the page width inside a 100pt-tall box that starts 16pt below the
            // heading.
            g.DrawString(item.Notes, _valueFont, PdfBrushes.Black, 
                new RectangleF(0, y, pageWidth, 100), new PdfStringFormat());
            y += 60;
        }

        return y;
    }

    /// <summary>
    /// Draws a bold label at x and its value 100pt to the right on the same baseline. With x = 234
    /// the value starts at 334.
    /// </summary>
    private void DrawLabelValue(PdfGraphics g, string label, string value, float x, float y)
    {
        g.DrawString(label, _labelFont, PdfBrushes.Black, new PointF(x, y));
        g.DrawString(value, _valueFont, PdfBrushes.Black, new PointF(x + 100, y));
    }

    /// <summary>
    /// Draws a highlighted current-value bar followed by a two-column factor grid. The returned y
    /// is a fixed 100pt below the grid's top, not its measured height.
    /// </summary>
    private float DrawValuationSection(PdfGraphics g, RollingStock item, float pageWidth, float y)
    {
        g.DrawString("Valuation Information", _sectionFont, _blueDark, new PointF(0, y));
        y += 25;

        if (item.CurrentValue.HasValue)
        {
            // Current Value Box
            g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(240, 240, 240)), 
                new RectangleF(0, y, pageWidth, 30));
            
            g.DrawString("Current Estimated Value:", _labelFont, PdfBrushes.Black, 
                new PointF(10, y + 8));
            // The amount starts 100pt from the right edge in 14pt bold green, inside the 30pt gray
            // bar.
            g.DrawString(item.CurrentValue.Value.ToString("C", UsCulture), 
                MakeFont(14f, PdfFontStyle.Bold), _greenDark, 
                new PointF(pageWidth - 100, y + 6));
            y += 40;
        }

        // Valuation Factors
        var grid = new PdfGrid();
        grid.Columns.Add(2);
        grid.Headers.Add(1);
        grid.Headers[0].Cells[0].Value = "Factor";
        grid.Headers[0].Cells[1].Value = "Value";

        // Years Owned is elapsed whole days divided by 365.25, to one decimal. For example, 730
        // days gives 1.998, shown as "2.0". A missing purchase price or date shows "N/A".
        var factors = new List<(string Factor, string Impact)>
        {
            ("Purchase Price", item.PurchasePrice?.ToString("C", UsCulture) ?? "N/A"),
            ("Years Owned", item.PurchaseDate.HasValue 
                ? ((DateTime.UtcNow - item.PurchaseDate.Value).Days / 365.25).ToString("F1") 
                : "N/A"),
            ("Condition", GetConditionDisplayName(item.Condition))
        };

        foreach (var factor in factors)
        {
            var row = grid.Rows.Add();
            row.Cells[0].Value = factor.Factor;
            row.Cells[1].Value = factor.Impact;
        }

        grid.Draw(g, new PointF(0, y));

        // The 100pt advance is an estimate for the header plus three factor rows.
        return y + 100;
    }

    /// <summary>
    /// Lists up to ten maintenance records, newest first, in a Date / Description / Cost grid. The
    /// caller must ensure MaintenanceRecords is not null. The returned y is a fixed 150pt below the
    /// grid's top.
    /// </summary>
    private float DrawMaintenanceSection(PdfGraphics g, RollingStock item, float pageWidth, float y)
    {
        g.DrawString("Maintenance History", _sectionFont, _blueDark, new PointF(0, y));
        y += 25;

        var grid = new PdfGrid();
        grid.Columns.Add(3);
        grid.Headers.Add(1);
        grid.Headers[0].Cells[0].Value = "Date";
        grid.Headers[0].Cells[1].Value = "Description";
        grid.Headers[0].Cells[2].Value = "Cost";

        // Shows the ten most recent records. Records without a completion date are placed by their
        // creation time.
        foreach (var maint in item.MaintenanceRecords!.OrderByDescending(m =>
            m.CompletedDate ?? m.CreatedAt).Take(10))
        {
            var row = grid.Rows.Add();
            // The date shown is the one used for ordering: the completion date, or the creation
            // time when there is none.
            row.Cells[0].Value = (maint.CompletedDate ?? maint.CreatedAt).ToString("yyyy-MM-dd");
            row.Cells[1].Value = maint.Description;
            // An unrecorded actual cost shows as "-" rather than $0.00.
            row.Cells[2].Value = maint.ActualCost?.ToString("C", UsCulture) ?? "-";
        }

        grid.Draw(g, new PointF(0, y));
        // The 150pt advance is a fixed estimate and does not depend on how many rows were drawn.
        return y + 150;
    }

    /// <summary>
    /// Lists owner name, type, email, phone and today's UTC date as label/value rows 16pt apart.
    /// Email and phone fall back to "N/A" only when null, so an empty string prints as blank.
    /// </summary>
    private float DrawOrganizationSummary(PdfGraphics g, Organization organization, float pageWidth, float y)
    {
        g.DrawString("Collection Owner", _sectionFont, _blueDark, new PointF(0, y));
        y += 25;

        DrawLabelValue(g, "Organization:", organization.Name, 0, y);
        y += 16;

        DrawLabelValue(g, "Type:", organization.Type.ToString(), 0, y);
        y += 16;

        DrawLabelValue(g, "Email:", organization.Email ?? "N/A", 0, y);
        y += 16;

        DrawLabelValue(g, "Phone:", organization.Phone ?? "N/A", 0, y);
        y += 16;

        // The report date is today's UTC date in the invariant "yyyy-MM-dd" form, unlike the
        // cover's month-name format.
        DrawLabelValue(g, "Report Date:", DateTime.UtcNow.ToString("yyyy-MM-dd"), 0, y);
        y += 16;

        return y + 20;
    }

    /// <summary>
    /// Draws three coloured summary boxes (item count, total value, total investment), then a table
    /// by rolling stock type. Groups are ordered by item count.
    /// </summary>
    private float DrawCollectionSummary(PdfGraphics g, Organization organization,
        List<RollingStock> rollingStocks, float pageWidth, float y)
    {
        var totalValue = rollingStocks.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        // Investment counts purchase prices only. An item without one adds 0 here, but its current
        // value still counts toward total value.
        var totalInvestment = rollingStocks.Sum(i => i.PurchasePrice ?? 0);

        g.DrawString("Collection Summary", _sectionFont, _blueDark, new PointF(0, y));
        y += 30;

        // Three equal boxes with two 10pt gaps fill the width. With 468pt each box is about
        // 149.33pt wide, at x = 0, 159.33 and 318.67, and the last one ends at 468.
        var boxWidth = (pageWidth - 20) / 3;
        var boxHeight = 50f;

        // Count box
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 240, 255)),
            new RectangleF(0, y, boxWidth, boxHeight));
        g.DrawString("Total Items", _labelFont, PdfBrushes.Black, new PointF(10, y + 8));
        g.DrawString(rollingStocks.Count.ToString(), MakeFont(18f, PdfFontStyle.Bold),
            _blueDark, new PointF(10, y + 26));

        // Value box
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 255, 230)),
            new RectangleF(boxWidth + 10, y, boxWidth, boxHeight));
        g.DrawString("Total Value", _labelFont, PdfBrushes.Black, new PointF(boxWidth + 20, y + 8));
        g.DrawString(totalValue.ToString("C", UsCulture), MakeFont(18f, PdfFontStyle.Bold),
            _greenDark, new PointF(boxWidth + 20, y + 26));

        // Investment box
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 240, 220)),
            new RectangleF(2 * boxWidth + 20, y, boxWidth, boxHeight));
        // Text inside each box is inset 10pt from that box's left edge.
        g.DrawString("Total Investment", _labelFont, PdfBrushes.Black, new PointF(2 * boxWidth + 30, y + 8));
        g.DrawString(totalInvestment.ToString("C", UsCulture), MakeFont(18f, PdfFontStyle.Bold),
            new PdfSolidBrush(Color.FromArgb(200, 120, 0)), new PointF(2 * boxWidth + 30, y + 26));

        y += boxHeight + 30;

        // Type breakdown
        g.DrawString("Inventory by Type", _labelFont, PdfBrushes.Black, new PointF(0, y));
        y += 20;

        // Groups by enum value and labels each row with GetTypeDisplayName. Every unmapped type
        // therefore shows as "Other", each as its own row.
        var typeGroups = rollingStocks.GroupBy(i => i.Type).OrderByDescending(t => t.Count()).ToList();
        var typeGrid = new PdfGrid();
        typeGrid.Columns.Add(3);
        typeGrid.Headers.Add(1);
        typeGrid.Headers[0].Cells[0].Value = "Type";
        typeGrid.Headers[0].Cells[1].Value = "Count";
        typeGrid.Headers[0].Cells[2].Value = "Value";

        foreach (var typeGrp in typeGroups)
        {
            var typeValue = typeGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
            var row = typeGrid.Rows.Add();
            row.Cells[0].Value = GetTypeDisplayName(typeGrp.Key);
            row.Cells[1].Value = typeGrp.Count().ToString();
            row.Cells[2].Value = typeValue.ToString("C", UsCulture);
        }

        typeGrid.Draw(g, new PointF(0, y));
        // Returns a fixed estimate of 150pt below the grid's top.
        return y + 150;
    }

    /// <summary>
    /// Canonical catalog of columns available for the insurance report inventory list.
    /// Keys are compared case-insensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Header, Func<RollingStock, InsurancePdfService, string> GetValue)>
        InventoryColumnDefinitions = new Dictionary<string, (string, Func<RollingStock, InsurancePdfService, string>)>(StringComparer.OrdinalIgnoreCase)
        {
            // Each entry maps a column code to its header text and a value function. The second
            // function argument is the service instance, which the Type and Condition entries need
            // because their display helpers are instance methods. The other entries ignore it.
            ["Item"] = ("Item", (item, _) => GetItemDisplayName(item)),
            ["RoadName"] = ("Road Name", (item, _) => string.IsNullOrWhiteSpace(item.RoadName) ? "-" : item.RoadName!),
            ["ReportingMark"] = ("Reporting Mark", (item, _) => string.IsNullOrWhiteSpace(item.ReportingMark) ? "-" : item.ReportingMark!),
            ["RoadNumber"] = ("Road #", (item, _) => item.RoadNumber ?? "-"),
            ["Type"] = ("Type", (item, svc) => svc.GetTypeDisplayName(item.Type)),
            ["Manufacturer"] = ("Manufacturer", (item, _) => item.Manufacturer ?? "-"),
            ["ModelName"] = ("Model", (item, _) => item.ModelName ?? "-"),
            ["Scale"] = ("Scale", (item, _) => string.IsNullOrWhiteSpace(item.Scale) ? "-" : item.Scale!),
            ["Condition"] = ("Condition", (item, svc) => svc.GetConditionDisplayName(item.Condition)),
            ["PurchasePrice"] = ("Purchase", (item, _) => FormatCurrency(item.PurchasePrice)),
            ["CurrentValue"] = ("Current Value", (item, _) => FormatCurrency(item.CurrentValue)),
            ["PurchaseDate"] = ("Purchased", (item, _) => item.PurchaseDate?.ToString("yyyy-MM-dd") ?? "-"),
            ["StorageLocation"] = ("Location", (item, _) => item.StorageLocation ?? "-"),
            ["Notes"] = ("Notes", (item, _) => item.Notes ?? "-"),
        };

    /// <summary>
    /// Default column selection for the detailed inventory list when the caller has not
    /// expressed a preference.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultInventoryColumnCodes = new[]
    {
        "Item", "RoadNumber", "Manufacturer", "Scale", "PurchasePrice", "CurrentValue"
    };

    /// <summary>
    /// Draws the inventory table starting below a section title. It uses the caller's known column
    /// codes, or the defaults when none are usable. Rows are sorted by road name and then road
    /// number. The grid is laid out across as many pages as it needs.
    /// </summary>
    private PdfLayoutResult DrawInventoryList(PdfPage page, List<RollingStock> items,
        IReadOnlyList<string>? includedColumns = null)
    {
        page.Graphics.DrawString("Detailed Inventory List", _sectionFont, _blueDark, new PointF(0, 0));

        // Resolve caller-selected columns; fall back to the default set
        // when nothing usable is selected.
        var requestedColumns = includedColumns is { Count: > 0 }
            ? includedColumns.Where(c => InventoryColumnDefinitions.ContainsKey(c)).ToList()
            : DefaultInventoryColumnCodes;
        // Unknown codes are dropped silently. A request of ["CurrentValue", "Bogus"] gives a
        // single Current Value column, while a request made only of unknown codes falls back to
        // the six defaults. Duplicate codes are kept and produce repeated columns.
        var columns = requestedColumns.Count == 0
            ? DefaultInventoryColumnCodes
            : requestedColumns;

        var grid = new PdfGrid();
        // The column count follows the resolved list, so header and row loops index the same
        // positions.
        grid.Columns.Add(columns.Count);
        grid.Headers.Add(1);

        for (int i = 0; i < columns.Count; i++)
        {
            // The lookup is case-insensitive, so a caller code such as "roadname" still resolves
            // to the "Road Name" header.
            grid.Headers[0].Cells[i].Value = InventoryColumnDefinitions[columns[i]].Header;
            grid.Headers[0].Cells[i].Style.Font = _labelFont;
        }

        // The default string comparer sorts items with a null road name first. Ties on both keys
        // keep their input order.
        foreach (var item in items.OrderBy(i => i.RoadName).ThenBy(i => i.RoadNumber))
        {
            var row = grid.Rows.Add();
            for (int i = 0; i < columns.Count; i++)
            {
                // Every cell text comes from the column's value function, so missing values appear
                // as "-" where that function provides the fallback.
                row.Cells[i].Value = InventoryColumnDefinitions[columns[i]].GetValue(item, this);
            }
        }

        // Long rows may split across pages, and the header row is repeated at the top of each
        // continuation page.
        grid.AllowRowBreakAcrossPages = true;
        grid.RepeatHeader = true;

        var format = new PdfLayoutFormat
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage
        };

        // The grid starts 30pt down, below the section title. FitPage pagination adds pages after
        // this one as needed, and those pages are included when footers are numbered later.
        return grid.Draw(page, new PointF(0, 30), format);
    }

    /// <summary>
    /// Compares total value with total purchase investment and shows the difference in green or
    /// red. Example: item A is worth 500 with a purchase price of 300, and item B has no current
    /// value and a purchase price of 200. That gives value 700, investment 500 and "$200.00
    /// (40.0%)".
    /// </summary>
    private void DrawValuationSummary(PdfGraphics g, List<RollingStock> rollingStocks, float pageWidth)
    {
        var totalValue = rollingStocks.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        var totalInvestment = rollingStocks.Sum(i => i.PurchasePrice ?? 0);
        var appreciation = totalValue - totalInvestment;
        // The percentage is only computed when there was some investment. With zero investment it
        // shows 0% instead of dividing by zero. Example: invested 1000 and worth 1250 gives 250
        // and 25.0%.
        var appreciationPercent = totalInvestment > 0 ? (appreciation / totalInvestment) * 100 : 0;

        g.DrawString("Valuation Summary", _sectionFont, _blueDark, new PointF(0, 0));

        var y = 30f;

        // Summary box
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(240, 240, 240)),
            new RectangleF(0, y, pageWidth, 80));

        g.DrawString("Total Purchase Investment:", _valueFont, PdfBrushes.Black,
            new PointF(10, y + 10));
        g.DrawString(totalInvestment.ToString("C", UsCulture),
            _labelFont, PdfBrushes.Black, new PointF(pageWidth - 120, y + 10));

        g.DrawString("Current Total Value:", _valueFont, PdfBrushes.Black,
            new PointF(10, y + 30));
        g.DrawString(totalValue.ToString("C", UsCulture),
            _labelFont, PdfBrushes.Black, new PointF(pageWidth - 120, y + 30));

        g.DrawLine(PdfPens.Gray, 10, y + 50, pageWidth - 10, y + 50);

        g.DrawString("Total Appreciation:", _labelFont, PdfBrushes.Black,
            new PointF(10, y + 58));
        // Any appreciation of zero or above, including exactly zero, uses the green brush. Only a
        // negative difference turns red.
        PdfBrush appColor = appreciation >= 0 ? _greenDark : new PdfSolidBrush(Color.Red);
        g.DrawString($"{appreciation.ToString("C", UsCulture)} ({appreciationPercent:F1}%)", MakeFont(12f, PdfFontStyle.Bold),
            appColor, new PointF(pageWidth - 150, y + 56));

        y += 100;

        // Disclaimer
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 240, 220)),
            new RectangleF(0, y, pageWidth, 40));
        // The italic note uses the Regular font bytes with the italic style flag and wraps inside
        // a 30pt-tall area.
        g.DrawString("Note: Valuations are estimates based on market data and condition assessments.",
            MakeFont(9f, PdfFontStyle.Italic), PdfBrushes.Black, new RectangleF(10, y + 10, pageWidth - 20, 30),
            new PdfStringFormat());
    }

    /// <summary>
    /// Maps known types to readable names. Any other enum value, including undefined numeric
    /// values, shows as "Other".
    /// </summary>
    private string GetTypeDisplayName(RollingStockType type)
    {
        return type switch
        {
            RollingStockType.Locomotive => "Locomotive",
            RollingStockType.PassengerCar => "Passenger Car",
            RollingStockType.FreightCar => "Freight Car",
            RollingStockType.Caboose => "Caboose",
            RollingStockType.MaintenanceOfWay => "Maintenance of Way",
            _ => "Other"
        };
    }

    /// <summary>
    /// A null value shows as "-". Any value, including zero, is formatted as en-US currency.
    /// </summary>
    private static string FormatCurrency(decimal? value)
    {
        return value.HasValue ? value.Value.ToString("C", UsCulture) : "-";
    }

    /// <summary>
    /// Any condition outside the six mapped values shows as "Unknown".
    /// </summary>
    private string GetConditionDisplayName(ItemCondition condition)
    {
        return condition switch
        {
            ItemCondition.Mint => "Mint/New",
            ItemCondition.Excellent => "Excellent",
            ItemCondition.Good => "Good",
            ItemCondition.Fair => "Fair",
            ItemCondition.Poor => "Poor",
            ItemCondition.ForParts => "For Parts",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Filters and then sorts the items as the options request. It draws only the sections whose
    /// flags are set, in a fixed order, and always stamps footers last. Cover totals, tables,
    /// inventory and gallery all use the same filtered and sorted list.
    /// </summary>
    public async Task<byte[]> GenerateInsuranceReportAsync(
        Organization organization,
        List<RollingStock> items,
        InsuranceReportOptions options,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Generating customized insurance report for {Organization} with {ItemCount} items",
            organization.Name,
            items.Count);

        var effectiveDate = DateTime.UtcNow;
        var documentId = GenerateDocumentId();
        // Filtering runs before sorting, so the sort only has to order the items that remain.
        var filteredItems = ApplyFiltering(items, options);
        // The sorted order carries through to the executive summary input, the inventory rows and
        // the gallery sequence.
        var sortedItems = ApplySorting(filteredItems, options.SortOrder);
        // Totals, counts and every later section use the filtered and sorted list, so the cover
        // totals match the inventory shown.
        var totalValue = sortedItems.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);

        using var document = new PdfDocument();
        // This runs before any page is added, so every page takes the chosen size. The client
        // widths read later reflect A4, Legal or Letter.
        SetPageSize(document, options.PageSize);
        document.PageSettings.Margins.All = 72;

        if (options.IncludeCoverPage)
        {
            var coverPage = document.Pages.Add();
            var coverG = coverPage.Graphics;
            var coverWidth = coverPage.GetClientSize().Width;
            DrawCoverPageWithOptions(coverG, organization, sortedItems.Count, totalValue,
                effectiveDate, documentId, options, coverWidth);
        }

        if (options.IncludeExecutiveSummary)
        {
            var summaryPage = document.Pages.Add();
            var summaryG = summaryPage.Graphics;
            var summaryWidth = summaryPage.GetClientSize().Width;
            DrawExecutiveSummaryWithOptions(summaryG, organization, sortedItems, options,
                summaryWidth);
        }

        // One page is added when either breakdown flag is set. The helper draws the summary boxes
        // plus the type and manufacturer tables. The scale table belongs to the executive summary
        // section, so IncludeManufacturerBreakdown alone adds no page.
        if (options.IncludeTypeBreakdown || options.IncludeScaleBreakdown)
        {
            var breakdownPage = document.Pages.Add();
            var breakdownG = breakdownPage.Graphics;
            var breakdownWidth = breakdownPage.GetClientSize().Width;
            DrawCollectionSummaryWithOptions(breakdownG, organization, sortedItems, options,
                breakdownWidth);
        }

        if (options.IncludeInventoryList)
        {
            var inventoryPage = document.Pages.Add();
            // As in the fixed report, overflow pages from this grid come before any section added
            // next.
            DrawInventoryListWithOptions(inventoryPage, sortedItems, options);
        }

        if (options.IncludeValuationSummary)
        {
            var valuationPage = document.Pages.Add();
            DrawValuationSummaryWithOptions(valuationPage.Graphics, sortedItems, options,
                valuationPage.GetClientSize().Width);
        }

        if (options.IncludePhotos)
        {
            // The gallery follows the sorted order, for example most valuable first under the
            // default sort.
            await DrawPhotoGalleryAsync(document, sortedItems, cancellationToken);
        }

        if (options.IncludeAppendix)
        {
            var appendixPage = document.Pages.Add();
            var appendixG = appendixPage.Graphics;
            var appendixWidth = appendixPage.GetClientSize().Width;
            DrawAppendixWithOptions(appendixG, effectiveDate, documentId, options,
                appendixWidth);
        }

        // Footers are drawn only after every section has added its pages, including inventory
        // overflow and gallery pages, so the "of N" total is final.
        foreach (PdfPage p in document.Pages)
        {
            var pageNum = document.Pages.IndexOf(p) + 1;
            // The options decide whether the brand name, document id and confidential mark appear
            // in each footer.
            DrawPageFooterWithOptions(p.Graphics, pageNum, document.Pages.Count,
                documentId, options, p.GetClientSize());
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        // The byte array is returned after the document has been saved into memory.
        return stream.ToArray();
    }

    /// <summary>
    /// Applies up to four optional filters in sequence and returns a new list. The caller's list is
    /// never modified.
    /// </summary>
    private List<RollingStock> ApplyFiltering(List<RollingStock> items, InsuranceReportOptions options)
    {
        IEnumerable<RollingStock> query = items.AsEnumerable();

        // A selection list that is null or empty means "all items". Each filter after this one
        // narrows the result further.
        if (options.SelectedItemIds?.Any() == true)
            query = query.Where(i => options.SelectedItemIds.Contains(i.Id));

        // The value threshold uses the same fallback as the totals: current value, then purchase
        // price, then 0. Items with neither value only pass a threshold of 0 or below.
        if (options.MinimumValueThreshold.HasValue)
            query = query.Where(i => (i.CurrentValue ?? i.PurchasePrice ?? 0) >= options.MinimumValueThreshold.Value);

        // Compares against the enum member name, not the display name. "passengercar" matches
        // PassengerCar, but "Passenger Car" matches nothing.
        if (!string.IsNullOrEmpty(options.CategoryFilter))
            query = query.Where(i => i.Type.ToString().Equals(options.CategoryFilter, StringComparison.OrdinalIgnoreCase));

        // The scale match ignores letter case, so "ho" selects items whose scale is "HO".
        if (!string.IsNullOrEmpty(options.ScaleFilter))
            query = query.Where(i => i.Scale.Equals(options.ScaleFilter, StringComparison.OrdinalIgnoreCase));

        // ToList runs the deferred filters once here, so later passes over the result do not
        // re-evaluate them.
        return query.ToList();
    }

    private List<RollingStock> ApplySorting(List<RollingStock> items, SortOrderOption sortOrder)
    {
        // Every option returns a new sorted list, and ties keep the filtered order. Null strings
        // sort first in the ascending string sorts. DateAcquired is newest first, with undated
        // items last. An unrecognised option falls back to value descending.
        return sortOrder switch
        {
            SortOrderOption.ValueDescending => items.OrderByDescending(i => i.CurrentValue ?? i.PurchasePrice ?? 0).ToList(),
            SortOrderOption.ValueAscending => items.OrderBy(i => i.CurrentValue ?? i.PurchasePrice ?? 0).ToList(),
            SortOrderOption.RoadNumber => items.OrderBy(i => i.ReportingMark).ThenBy(i => i.RoadNumber).ToList(),
            SortOrderOption.Manufacturer => items.OrderBy(i => i.Manufacturer).ThenBy(i => i.ReportingMark).ToList(),
            SortOrderOption.DateAcquired => items.OrderByDescending(i => i.PurchaseDate).ToList(),
            SortOrderOption.TypeThenRoadNumber => items.OrderBy(i => i.Type).ThenBy(i => i.ReportingMark).ToList(),
            _ => items.OrderByDescending(i => i.CurrentValue ?? i.PurchasePrice ?? 0).ToList()
        };
    }

    /// <summary>
    /// A4 and Legal map directly. Letter and any other value give Letter.
    /// </summary>
    private void SetPageSize(PdfDocument document, PageSizeOption option)
    {
        var pageSettings = document.PageSettings;
        pageSettings.Size = option switch
        {
            PageSizeOption.A4 => PdfPageSize.A4,
            PageSizeOption.Legal => PdfPageSize.Legal,
            _ => PdfPageSize.Letter
        };
    }

    /// <summary>
    /// Same block layout as the fixed cover, with options added: branding can be left out, the
    /// banner shows the custom title, and an optional subtitle follows it. The document id row can
    /// be hidden, and a QR verification block can replace the plain verification note.
    /// </summary>
    private void DrawCoverPageWithOptions(PdfGraphics g, Organization organization, int itemCount,
        decimal totalValue, DateTime effectiveDate, string documentId,
        InsuranceReportOptions options, float pageWidth)
    {
        var y = 0f;

        // With branding off, the banner moves up to y = 0 and everything below it shifts up by
        // 85pt.
        if (options.IncludeNorraTiaBranding)
        {
            g.DrawString("NorraTia", _headerFont, _blueDark, new PointF(pageWidth / 2, y),
                new PdfStringFormat { Alignment = PdfTextAlignment.Center });
            y += 35;
            g.DrawString("Model Railroad Collection Management", _subHeaderFont, _grayDark,
                new PointF(pageWidth / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
            y += 50;
        }

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(30, 64, 128)), new RectangleF(0, y, pageWidth, 40));
        // ToUpperInvariant gives the same uppercase result regardless of server culture, for
        // example "Collection Report" becomes "COLLECTION REPORT".
        g.DrawString(options.ReportTitle.ToUpperInvariant(), MakeFont(18f, PdfFontStyle.Bold),
            PdfBrushes.White, new PointF(pageWidth / 2, y + 10),
            new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        y += 60;

        // A null or empty subtitle adds nothing, and the following block keeps its place directly
        // after the banner spacing.
        if (!string.IsNullOrEmpty(options.Subtitle))
        {
            g.DrawString(options.Subtitle, _subHeaderFont, _grayDark, new PointF(pageWidth / 2, y),
                new PdfStringFormat { Alignment = PdfTextAlignment.Center });
            y += 25;
        }

        g.DrawString("Intended Use: Insurance coverage documentation and claims support",
            _smallFont, _grayDark, new PointF(pageWidth / 2, y),
            new PdfStringFormat { Alignment = PdfTextAlignment.Center });
        y += 30;

        g.DrawString("COLLECTION OWNER", _labelFont, _blueDark, new PointF(0, y));
        y += 20;
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), new RectangleF(0, y, pageWidth, 80));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 80));
        g.DrawString(organization.Name, MakeFont(14f, PdfFontStyle.Bold), PdfBrushes.Black,
            new PointF(15, y + 12));
        g.DrawString(organization.Type.ToString(), _valueFont, _grayDark, new PointF(15, y + 32));
        if (!string.IsNullOrEmpty(organization.Email))
            g.DrawString($"Email: {organization.Email}", _valueFont, PdfBrushes.Black, new PointF(15, y + 48));
        if (!string.IsNullOrEmpty(organization.Phone))
            g.DrawString($"Phone: {organization.Phone}", _valueFont, PdfBrushes.Black, new PointF(15, y + 64));
        y += 100;

        g.DrawString("COLLECTION SUMMARY", _labelFont, _blueDark, new PointF(0, y));
        y += 20;
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 255, 230)), new RectangleF(0, y, pageWidth, 60));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 60));
        g.DrawString($"Total Items: {itemCount}", MakeFont(12f, PdfFontStyle.Bold), PdfBrushes.Black,
            new PointF(15, y + 12));
        g.DrawString($"Total Replacement Value: {totalValue.ToString("C", UsCulture)}",
            MakeFont(16f, PdfFontStyle.Bold), _greenDark, new PointF(15, y + 32));
        y += 80;

        g.DrawString("REPORT DETAILS", _labelFont, _blueDark, new PointF(0, y));
        y += 20;
        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), new RectangleF(0, y, pageWidth, 80));
        g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 80));
        DrawLabelValue(g, "Report Date:", DateTime.UtcNow.ToString("MMMM dd, yyyy"), 15, y + 12);
        DrawLabelValue(g, "Effective Date:", effectiveDate.ToString("MMMM dd, yyyy"), 15, y + 28);
        // When the id is hidden its 16pt row stays blank, and Valuation Type keeps its slot at
        // +60.
        if (options.IncludeDocumentId)
            DrawLabelValue(g, "Document ID:", documentId, 15, y + 44);
        DrawLabelValue(g, "Valuation Type:", "Replacement Value (Insurance)", 15, y + 60);
        y += 100;

        // With the flag off, the cover ends after the report details box and shows no verification
        // block at all.
        if (options.IncludeVerificationQrCode)
        {
            var verificationUrl = $"https://verify.example/verify/{documentId}";
            // The QR image is drawn as an 80pt square, 15pt in and 10pt down inside a 100pt-tall
            // pale-yellow strip.
            var qrSize = 80f;

            g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 248, 220)), new RectangleF(0, y, pageWidth, qrSize + 20));

            // A QR code that fails to generate is only logged. The verification text and URL are
            // still drawn beside the empty space.
            try
            {
                using var qrGenerator = new QRCodeGenerator();
                // Error correction level M lets the code stay readable with moderate damage to the
                // printed symbol.
                using var qrCodeData = qrGenerator.CreateQrCode(verificationUrl, QRCodeGenerator.ECCLevel.M);
                using var qrCode = new PngByteQRCode(qrCodeData);
                // GetGraphic(4) renders 4 pixels per module as PNG bytes. The image is then scaled
                // into the 80pt square when drawn.
                var qrBytes = qrCode.GetGraphic(4);
                using var qrStream = new MemoryStream(qrBytes);
                var qrBitmap = new PdfBitmap(qrStream);
                g.DrawImage(qrBitmap, new RectangleF(15, y + 10, qrSize, qrSize));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to generate verification QR code");
            }

            // The text starts at 110pt: 15pt inset plus the 80pt image plus a 15pt gap.
            var textX = qrSize + 30;
            g.DrawString("Document Verification", _labelFont, PdfBrushes.Black, new PointF(textX, y + 15));
            g.DrawString("Scan QR code or visit:", _smallFont, _grayDark, new PointF(textX, y + 32));
            g.DrawString(verificationUrl, _smallFont, _blueDark, new PointF(textX, y + 46));
            g.DrawString($"Document ID: {documentId}", _smallFont, _grayDark, new PointF(textX, y + 60));
            // Advances past the 80pt code and 30pt of padding, though nothing is drawn after this
            // block.
            y += qrSize + 30;
        }
    }

    /// <summary>
    /// Like the fixed executive summary, but each of its three tables is controlled by an option,
    /// and the size of the top-items list is configurable. Disabled tables take no space, so later
    /// tables move up.
    /// </summary>
    private void DrawExecutiveSummaryWithOptions(PdfGraphics g, Organization organization,
        List<RollingStock> items, InsuranceReportOptions options, float pageWidth)
    {
        var y = 0f;
        g.DrawString("Executive Summary", _sectionFont, _blueDark, new PointF(0, y));
        y += 35;

        // A count of zero or less leaves out the whole top-items table and its heading.
        if (options.TopValuableItemsCount > 0)
        {
            g.DrawString($"Top {options.TopValuableItemsCount} Most Valuable Items", _labelFont,
                PdfBrushes.Black, new PointF(0, y));
            y += 20;

            // When fewer items exist than requested, the table has fewer rows, while the heading
            // still states the requested count.
            var topItems = items.OrderByDescending(i => i.CurrentValue ?? i.PurchasePrice ?? 0)
                .Take(options.TopValuableItemsCount).ToList();

            var grid = new PdfGrid();
            grid.Columns.Add(5);
            grid.Headers.Add(1);
            grid.Headers[0].Cells[0].Value = "#";
            grid.Headers[0].Cells[1].Value = "Item";
            grid.Headers[0].Cells[2].Value = "Manufacturer";
            grid.Headers[0].Cells[3].Value = "Condition";
            grid.Headers[0].Cells[4].Value = "Value";

            for (int i = 0; i < topItems.Count; i++)
            {
                var item = topItems[i];
                var row = grid.Rows.Add();
                row.Cells[0].Value = (i + 1).ToString();
                row.Cells[1].Value = $"{item.ReportingMark} {item.RoadNumber}";
                row.Cells[2].Value = item.Manufacturer ?? "Unknown";
                row.Cells[3].Value = GetConditionDisplayName(item.Condition);
                row.Cells[4].Value = (item.CurrentValue ?? item.PurchasePrice ?? 0).ToString("C", UsCulture);
            }

            grid.Draw(g, new PointF(0, y));
            y += (topItems.Count + 2) * 18 + 30;
        }

        // Only this flag shows the scale table in the summary. The breakdown page never draws one.
        if (options.IncludeScaleBreakdown)
        {
            g.DrawString("Collection by Scale", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            var scaleGroups = items.GroupBy(i => i.Scale).OrderByDescending(grp => grp.Count()).ToList();

            var scaleGrid = new PdfGrid();
            scaleGrid.Columns.Add(3);
            scaleGrid.Headers.Add(1);
            scaleGrid.Headers[0].Cells[0].Value = "Scale";
            scaleGrid.Headers[0].Cells[1].Value = "Count";
            scaleGrid.Headers[0].Cells[2].Value = "Total Value";

            foreach (var scaleGrp in scaleGroups)
            {
                var scaleValue = scaleGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
                var row = scaleGrid.Rows.Add();
                row.Cells[0].Value = scaleGrp.Key;
                row.Cells[1].Value = scaleGrp.Count().ToString();
                row.Cells[2].Value = scaleValue.ToString("C", UsCulture);
            }

            scaleGrid.Draw(g, new PointF(0, y));
            y += (scaleGroups.Count + 2) * 18 + 30;
        }

        // Condition counts appear only in this section. No other options-driven page shows them.
        if (options.IncludeConditionBreakdown)
        {
            g.DrawString("Condition Distribution", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            var conditionGroups = items.GroupBy(i => i.Condition).OrderByDescending(grp => grp.Count()).ToList();

            var conditionGrid = new PdfGrid();
            conditionGrid.Columns.Add(3);
            conditionGrid.Headers.Add(1);
            conditionGrid.Headers[0].Cells[0].Value = "Condition";
            conditionGrid.Headers[0].Cells[1].Value = "Count";
            conditionGrid.Headers[0].Cells[2].Value = "Total Value";

            foreach (var conditionGrp in conditionGroups)
            {
                var conditionValue = conditionGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
                var row = conditionGrid.Rows.Add();
                row.Cells[0].Value = GetConditionDisplayName(conditionGrp.Key);
                row.Cells[1].Value = conditionGrp.Count().ToString();
                row.Cells[2].Value = conditionValue.ToString("C", UsCulture);
            }

            conditionGrid.Draw(g, new PointF(0, y));
        }
    }

    /// <summary>
    /// Always draws the three count, value and investment boxes, then optional type and
    /// manufacturer tables stacked by estimated height.
    /// </summary>
    private void DrawCollectionSummaryWithOptions(PdfGraphics g, Organization organization,
        List<RollingStock> items, InsuranceReportOptions options, float pageWidth)
    {
        var totalValue = items.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        var totalInvestment = items.Sum(i => i.PurchasePrice ?? 0);
        var y = 0f;

        g.DrawString("Collection Summary", _sectionFont, _blueDark, new PointF(0, y));
        y += 30;

        var boxWidth = (pageWidth - 20) / 3;
        var boxHeight = 50f;

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 240, 255)), new RectangleF(0, y, boxWidth, boxHeight));
        g.DrawString("Total Items", _labelFont, PdfBrushes.Black, new PointF(10, y + 8));
        g.DrawString(items.Count.ToString(), MakeFont(18f, PdfFontStyle.Bold), _blueDark, new PointF(10, y + 26));

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(230, 255, 230)), new RectangleF(boxWidth + 10, y, boxWidth, boxHeight));
        g.DrawString("Total Value", _labelFont, PdfBrushes.Black, new PointF(boxWidth + 20, y + 8));
        g.DrawString(totalValue.ToString("C", UsCulture), MakeFont(18f, PdfFontStyle.Bold), _greenDark, new PointF(boxWidth + 20, y + 26));

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 240, 220)), new RectangleF(2 * boxWidth + 20, y, boxWidth, boxHeight));
        g.DrawString("Total Investment", _labelFont, PdfBrushes.Black, new PointF(2 * boxWidth + 30, y + 8));
        g.DrawString(totalInvestment.ToString("C", UsCulture), MakeFont(18f, PdfFontStyle.Bold),
            new PdfSolidBrush(Color.FromArgb(200, 120, 0)), new PointF(2 * boxWidth + 30, y + 26));

        y += boxHeight + 30;

        // When the type table is off, the manufacturer table starts straight after the boxes.
        if (options.IncludeTypeBreakdown)
        {
            g.DrawString("Inventory by Type", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            var typeGroups = items.GroupBy(i => i.Type).OrderByDescending(t => t.Count()).ToList();
            var typeGrid = new PdfGrid();
            typeGrid.Columns.Add(3);
            typeGrid.Headers.Add(1);
            typeGrid.Headers[0].Cells[0].Value = "Type";
            typeGrid.Headers[0].Cells[1].Value = "Count";
            typeGrid.Headers[0].Cells[2].Value = "Value";

            foreach (var typeGrp in typeGroups)
            {
                var typeValue = typeGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
                var row = typeGrid.Rows.Add();
                row.Cells[0].Value = GetTypeDisplayName(typeGrp.Key);
                row.Cells[1].Value = typeGrp.Count().ToString();
                row.Cells[2].Value = typeValue.ToString("C", UsCulture);
            }

            typeGrid.Draw(g, new PointF(0, y));
            y += (typeGroups.Count + 2) * 18 + 30;
        }

        // Manufacturer counts are listed only in the options-driven report. The fixed report has
        // no such table.
        if (options.IncludeManufacturerBreakdown)
        {
            g.DrawString("Inventory by Manufacturer", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            // Items with no manufacturer are grouped together under "Unknown". Only the ten
            // largest groups are listed.
            var manufacturerGroups = items.GroupBy(i => i.Manufacturer ?? "Unknown")
                .OrderByDescending(grp => grp.Count()).Take(10).ToList();

            var mfgGrid = new PdfGrid();
            mfgGrid.Columns.Add(3);
            mfgGrid.Headers.Add(1);
            mfgGrid.Headers[0].Cells[0].Value = "Manufacturer";
            mfgGrid.Headers[0].Cells[1].Value = "Count";
            mfgGrid.Headers[0].Cells[2].Value = "Value";

            foreach (var mfgGrp in manufacturerGroups)
            {
                var mfgValue = mfgGrp.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
                var row = mfgGrid.Rows.Add();
                row.Cells[0].Value = mfgGrp.Key;
                row.Cells[1].Value = mfgGrp.Count().ToString();
                row.Cells[2].Value = mfgValue.ToString("C", UsCulture);
            }

            mfgGrid.Draw(g, new PointF(0, y));
        }
    }

    /// <summary>
    /// Draws an inventory grid whose columns come from two option flags rather than the column
    /// catalog. Rows keep the order they arrive in, which for this report is the requested sort.
    /// The grid paginates across pages as needed.
    /// </summary>
    private void DrawInventoryListWithOptions(PdfPage page, List<RollingStock> items,
        InsuranceReportOptions options)
    {
        page.Graphics.DrawString("Detailed Inventory List", _sectionFont, _blueDark,
            new PointF(0, 0));

        var grid = new PdfGrid();
        // Four fixed columns plus "Current Value" make 5. Condition and Purchase add one each, and
        // the header and row loops must increment col under the same conditions in the same order.
        int columnCount = 5;
        if (options.IncludeCondition) columnCount++;
        if (options.IncludePurchaseHistory) columnCount++;

        grid.Columns.Add(columnCount);
        grid.Headers.Add(1);

        int col = 0;
        grid.Headers[0].Cells[col++].Value = "Item";
        grid.Headers[0].Cells[col++].Value = "Road #";
        grid.Headers[0].Cells[col++].Value = "Manufacturer";
        grid.Headers[0].Cells[col++].Value = "Scale";
        if (options.IncludeCondition) grid.Headers[0].Cells[col++].Value = "Condition";
        if (options.IncludePurchaseHistory) grid.Headers[0].Cells[col++].Value = "Purchase";
        grid.Headers[0].Cells[col++].Value = "Current Value";

        // No sorting happens here, unlike the fixed inventory list, which orders rows by road
        // name.
        foreach (var item in items)
        {
            var row = grid.Rows.Add();
            col = 0;
            row.Cells[col++].Value = GetItemDisplayName(item);
            row.Cells[col++].Value = item.RoadNumber ?? "-";
            row.Cells[col++].Value = item.Manufacturer ?? "-";
            // Scale prints as is, and "-" appears only when it is null.
            row.Cells[col++].Value = item.Scale ?? "-";

            if (options.IncludeCondition)
                row.Cells[col++].Value = GetConditionDisplayName(item.Condition);

            if (options.IncludePurchaseHistory)
                row.Cells[col++].Value = item.PurchasePrice?.ToString("C", UsCulture) ?? "-";

            row.Cells[col++].Value = item.CurrentValue?.ToString("C", UsCulture) ?? "-";
        }

        // Rows are allowed to split across pages when they do not fit the remaining space.
        grid.AllowRowBreakAcrossPages = true;

        var format = new PdfLayoutFormat
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage
        };

        // The grid starts 30pt down, below the 16pt section title.
        grid.Draw(page, new PointF(0, 30), format);
    }

    /// <summary>
    /// The item column shows only the road name, or "-" when there is none.
    /// </summary>
    private static string GetItemDisplayName(RollingStock item)
    {
        // Only a null road name becomes "-". An empty string is returned as is.
        return item.RoadName ?? "-";
    }

    /// <summary>
    /// Same calculation and layout as the fixed valuation summary. Its note also points readers to
    /// the appendix.
    /// </summary>
    private void DrawValuationSummaryWithOptions(PdfGraphics g, List<RollingStock> items,
        InsuranceReportOptions options, float pageWidth)
    {
        var totalValue = items.Sum(i => i.CurrentValue ?? i.PurchasePrice ?? 0);
        var totalInvestment = items.Sum(i => i.PurchasePrice ?? 0);
        var appreciation = totalValue - totalInvestment;
        // Same zero-investment guard as the standard valuation summary.
        var appreciationPercent = totalInvestment > 0 ? (appreciation / totalInvestment) * 100 : 0;

        g.DrawString("Valuation Summary", _sectionFont, _blueDark, new PointF(0, 0));

        var y = 30f;

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(240, 240, 240)), new RectangleF(0, y, pageWidth, 80));
        g.DrawString("Total Purchase Investment:", _valueFont, PdfBrushes.Black, new PointF(10, y + 10));
        g.DrawString(totalInvestment.ToString("C", UsCulture), _labelFont, PdfBrushes.Black, new PointF(pageWidth - 120, y + 10));

        g.DrawString("Current Total Value:", _valueFont, PdfBrushes.Black, new PointF(10, y + 30));
        g.DrawString(totalValue.ToString("C", UsCulture), _labelFont, PdfBrushes.Black, new PointF(pageWidth - 120, y + 30));

        g.DrawLine(PdfPens.Gray, 10, y + 50, pageWidth - 10, y + 50);

        g.DrawString("Total Appreciation:", _labelFont, PdfBrushes.Black, new PointF(10, y + 58));
        PdfBrush appColor = appreciation >= 0 ? _greenDark : new PdfSolidBrush(Color.Red);
        g.DrawString($"{appreciation.ToString("C", UsCulture)} ({appreciationPercent:F1}%)", MakeFont(12f, PdfFontStyle.Bold), appColor,
            new PointF(pageWidth - 150, y + 56));

        y += 100;

        g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 240, 220)), new RectangleF(0, y, pageWidth, 40));
        // The longer note wraps inside the 30pt-tall area, 10pt in from each side.
        g.DrawString("Note: Valuations are estimates based on market data and condition assessments. See Appendix for methodology and limitations.",
            MakeFont(9f, PdfFontStyle.Italic), PdfBrushes.Black, new RectangleF(10, y + 10, pageWidth - 20, 30),
            new PdfStringFormat());
    }

    /// <summary>
    /// Draws the appendix title and then four optional blocks in a fixed order. y advances only for
    /// blocks that are drawn, so a skipped block leaves no gap.
    /// </summary>
    private void DrawAppendixWithOptions(PdfGraphics g, DateTime effectiveDate, string documentId,
        InsuranceReportOptions options, float pageWidth)
    {
        var y = 0f;
        g.DrawString("Appendix: Valuation Methodology & Limiting Conditions", _sectionFont, _blueDark, new PointF(0, y));
        y += 35;

        // Covers both the methodology paragraph and the "Type of Value" definition.
        if (options.IncludeValuationMethodology)
        {
            g.DrawString("Valuation Methodology", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            g.DrawString(ValuationMethodology, _valueFont, PdfBrushes.Black, new RectangleF(0, y, pageWidth, 60), new PdfStringFormat());
            y += 70;

            g.DrawString("Type of Value", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            var valueType = "Replacement Value: The estimated cost to replace items with comparable items " +
                "of similar quality, age, origin, and condition, purchased through appropriate retail channels, " +
                "within a reasonable time frame.";

            g.DrawString(valueType, _valueFont, PdfBrushes.Black, new RectangleF(0, y, pageWidth, 50), new PdfStringFormat());
            y += 60;
        }

        if (options.IncludeLegalDisclaimer)
        {
            g.DrawString("Assumptions and Limiting Conditions", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(255, 248, 220)), new RectangleF(0, y, pageWidth, 80));

            g.DrawString(LimitingConditions, _smallFont, PdfBrushes.Black, new RectangleF(10, y + 10, pageWidth - 20, 70),
                new PdfStringFormat());
            y += 100;
        }

        if (options.IncludeMarketDataSources)
        {
            g.DrawString("Market Data Sources", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            var sources = new[]
            {
                "• Recent eBay completed sales for comparable items",
                "• Manufacturer suggested retail prices (MSRP)",
                "• Model railroad dealer price lists and catalogs",
                "• Train show and swap meet transaction data",
                "• Collector price guides (Greenberg's, Kalmbach)"
            };

            foreach (var source in sources)
            {
                g.DrawString(source, _valueFont, PdfBrushes.Black, new PointF(10, y));
                y += 14;
            }

            y += 26;
        }

        // The certification block prints the document id whether or not IncludeDocumentId is set.
        if (options.IncludeCertification)
        {
            g.DrawString("Certification", _labelFont, PdfBrushes.Black, new PointF(0, y));
            y += 20;

            g.DrawRectangle(new PdfSolidBrush(Color.FromArgb(245, 245, 245)), new RectangleF(0, y, pageWidth, 100));
            g.DrawRectangle(PdfPens.LightGray, new RectangleF(0, y, pageWidth, 100));

            g.DrawString(CertificationStatement, _smallFont, PdfBrushes.Black, new RectangleF(10, y + 10, pageWidth - 20, 40), new PdfStringFormat());
            g.DrawString($"Document ID: {documentId}", _valueFont, PdfBrushes.Black, new PointF(10, y + 50));
            g.DrawString($"Effective Date: {effectiveDate:MMMM dd, yyyy}", _valueFont, PdfBrushes.Black, new PointF(10, y + 66));
            g.DrawString($"Generated by: NorraTia Automated Valuation System", _valueFont, PdfBrushes.Black, new PointF(10, y + 82));
        }
    }

    /// <summary>
    /// Draws the footer 30pt above the bottom of the client area. The brand name and document id at
    /// the left and the CONFIDENTIAL mark at the right are optional, while the centred "Page n of
    /// N" is always drawn.
    /// </summary>
    private void DrawPageFooterWithOptions(PdfGraphics g, int pageNum, int totalPages, string documentId,
        InsuranceReportOptions options, SizeF pageSize)
    {
        // Same baseline as the fixed footer.
        var y = pageSize.Height - 30;

        // With branding turned on, the document id moves down 10pt under the brand name so the two
        // do not overlap.
        if (options.IncludeNorraTiaBranding)
        {
            g.DrawString("NorraTia", MakeFont(8f, PdfFontStyle.Bold), _blueDark, new PointF(0, y));
            if (options.IncludeDocumentId) g.DrawString($"Doc: {documentId}", _smallFont, PdfBrushes.Gray, new PointF(0, y + 10));
        }
        else if (options.IncludeDocumentId)
        {
            g.DrawString($"Doc: {documentId}", _smallFont, PdfBrushes.Gray, new PointF(0, y));
        }

        // Page numbering is not controlled by any option.
        g.DrawString($"Page {pageNum} of {totalPages}", _footerFont, PdfBrushes.Gray,
            new PointF(pageSize.Width / 2, y), new PdfStringFormat { Alignment = PdfTextAlignment.Center });

        // With the flag off, the right side of the footer stays empty.
        if (options.IncludeConfidentialWatermark)
        {
            g.DrawString("CONFIDENTIAL", _smallFont, PdfBrushes.Gray,
                new PointF(pageSize.Width, y), new PdfStringFormat { Alignment = PdfTextAlignment.Right });
        }
    }

    /// <summary>
    /// Batch-loads the highest-priority photo URL for each item.
    /// Priority: primary flag first, then lowest DisplayOrder.
    /// Returns Dictionary&lt;itemId, url&gt; for items that have at least one photo.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadPrimaryPhotoUrlsAsync(
        List<RollingStock> items,
        CancellationToken cancellationToken)
    {
        // EF Core turns the id list's Contains into an IN filter. Only rows for the RollingStock
        // entity type that have no DeletedAt value are loaded, and only the five projected columns
        // come back.
        var itemIds = items.Select(i => i.Id).ToList();
        // Returns early when there are no items, so no query is sent with an empty id list.
        if (itemIds.Count == 0) return new Dictionary<Guid, string>();

        // Load all matching photo rows with only the columns we need, then
        // pick the first per item in-process.
        var rows = await _context.Photos
            .AsNoTracking()
            .Where(p => itemIds.Contains(p.EntityId) && p.EntityType == "RollingStock" && p.DeletedAt == null)
            .Select(p => new { p.EntityId, p.IsPrimary, p.DisplayOrder, p.StorageUrl, p.ThumbnailUrl })
            .ToListAsync(cancellationToken);

        // Picks one photo per item: primary photos first, then lowest DisplayOrder. The thumbnail
        // is preferred when it is present, otherwise the full storage URL is used. Items with no
        // photo rows get no entry in the dictionary.
        return rows
            .GroupBy(p => p.EntityId)
            .ToDictionary(
                grp => grp.Key,
                grp => grp
                    .OrderByDescending(p => p.IsPrimary)
                    .ThenBy(p => p.DisplayOrder)
                    .Select(p => !string.IsNullOrWhiteSpace(p.ThumbnailUrl) ? p.ThumbnailUrl! : p.StorageUrl!)
                    .First());
    }

    /// <summary>
    /// Downloads the image for each item in dictionary order and returns the bytes keyed by item
    /// id. The caller uses the keys to decide which items appear in the gallery.
    /// </summary>
    private async Task<Dictionary<Guid, byte[]>> DownloadPhotosAsync(
        Dictionary<Guid, string> photoUrls,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, byte[]>();

        // Downloads run one at a time. A failed download is logged and skipped, so the result can
        // hold fewer entries than photoUrls. A cancellation while a download is running also ends
        // up in the catch and is only logged.
        foreach (var (itemId, url) in photoUrls)
        {
            // A blank URL is skipped without logging, so that item simply has no gallery entry.
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                // The storage stream is copied completely into memory before the next download
                // starts, and is disposed at the end of each iteration.
                using var stream = await _storageService.DownloadFileAsync(url, cancellationToken);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms, cancellationToken);
                // The indexer assigns the bytes, so each item id appears at most once in the
                // result.
                result[itemId] = ms.ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to download photo for RollingStock {ItemId} from {Url}", itemId, url);
            }
        }

        return result;
    }

    /// <summary>
    /// Loads one photo URL per item, downloads the bytes, then adds gallery pages with four
    /// captioned photos each. Items whose download failed are left out. Gallery items follow the
    /// input order.
    /// </summary>
    private async Task DrawPhotoGalleryAsync(
        PdfDocument document,
        List<RollingStock> items,
        CancellationToken cancellationToken)
    {
        // Passes the caller's cancellation token to the database query.
        var photoUrls = await LoadPrimaryPhotoUrlsAsync(items, cancellationToken);
        // The gallery adds no pages when no item has a photo or when every download failed, so the
        // page count depends on storage availability.
        if (photoUrls.Count == 0)
        {
            _logger.LogInformation(
                "No photos found for {ItemCount} items — skipping gallery section",
                items.Count);
            return;
        }

        // Only the URLs found above are downloaded. Items without photo rows never reach the
        // storage service.
        var bytesByItem = await DownloadPhotosAsync(photoUrls, cancellationToken);
        if (bytesByItem.Count == 0)
        {
            _logger.LogWarning("All photo downloads failed — skipping gallery section");
            return;
        }

        // Only process items that actually have download bytes
        var gallery = items.Where(i => bytesByItem.ContainsKey(i.Id)).ToList();

        // 2×2 grid: up to 4 photos per page
        PdfGraphics? currentGraphics = null;
        // These hold the current gallery page's graphics and client size until slot 0 of the next
        // group replaces them.
        float pageWidth = 0, pageHeight = 0;

        // Lays out gallery items four to a page in a 2x2 grid. Slot 0 of each group opens a new
        // page, so currentGraphics and the page size are always set before slots 1 to 3 use them.
        // Example: 9 photos give 3 gallery pages with 4, 4 and 1 items.
        for (int i = 0; i < gallery.Count; i++)
        {
            var item = gallery[i];
            var bytes = bytesByItem[item.Id];
            // With i = 5, slotIndex is 1: the second slot on the second gallery page.
            var slotIndex = i % 4; // 0-3 within a page

            // Start a new page every 4 items
            if (slotIndex == 0)
            {
                // Each gallery page is appended to the end of the document, so the gallery follows
                // whatever pages came before it.
                var page = document.Pages.Add();
                currentGraphics = page.Graphics;
                var sz = page.GetClientSize();
                pageWidth = sz.Width;
                pageHeight = sz.Height;

                // Section header on each gallery page
                var pageNum = i / 4 + 1;
                // Number of gallery pages, rounded up. For 9 photos, 9 / 4.0 = 2.25 rounds up to
                // 3. A single page gets the plain "Item Photos" header with no page counter.
                var totalPages = (int)Math.Ceiling(gallery.Count / 4.0);
                // For gallery item 4 of 9 photos, pageNum is 4 / 4 + 1 = 2 and the header reads
                // "Item Photos (Page 2 of 3)".
                var headerText = totalPages > 1
                    ? $"Item Photos (Page {pageNum} of {totalPages})"
                    : "Item Photos";
                currentGraphics.DrawString(headerText, _sectionFont,
                    _blueDark, new PointF(0, 0));
            }

            // Grid slot geometry (2 columns × 2 rows with gutters)
            const float captionH = 40f;
            // The 30pt header strip at the top of each gallery page is kept clear of photos.
            const float galleryHeaderH = 30f;
            const float colGap = 20f;
            const float rowGap = 30f;
            // Slot size is half the client area after the gutters and the 30pt header strip.
            // Example: 468 wide by 648 high gives slotW = (468 - 20) / 2 = 224 and slotH = (648 -
            // 30 - 30) / 2 = 294.
            var slotW = (pageWidth - colGap) / 2f;
            var slotH = (pageHeight - galleryHeaderH - rowGap) / 2f;
            // Slots fill left to right and then top to bottom. Slot 3 is at col 1, row 1, which on
            // Letter is x = 224 + 20 = 244 and y = 30 + 294 + 30 = 354.
            var col = slotIndex % 2;
            var row = slotIndex / 2;
            var slotX = col * (slotW + colGap);
            var slotY = galleryHeaderH + row * (slotH + rowGap);

            // A photo that cannot be decoded or drawn is logged and its slot stays empty. Later
            // items still take the following slots, so a page can show a gap.
            try
            {
                using var imgStream = new MemoryStream(bytes);
                // PdfBitmap decodes the bytes. A format it cannot read throws, and the catch below
                // logs it.
                var pdfImage = new PdfBitmap(imgStream);

                // The image area is the slot minus 40pt kept for the caption and the
                // manufacturer/scale line below it.
                var maxImgW = slotW;
                // With a 294pt slot, the image box is 254pt tall.
                var maxImgH = slotH - captionH;
                // A zero-height image falls back to a 1:1 ratio so the divisions below never
                // divide by zero.
                var aspectRatio = pdfImage.Height > 0
                    ? (float)pdfImage.Width / pdfImage.Height
                    : 1f;

                // Fits the image inside the box while keeping its aspect ratio. Example: box
                // 224x254 and a 2:1 image gives drawW = min(224, 508) = 224 and drawH = min(254,
                // 112) = 112. Only the horizontal position is centered; the image sits at the top
                // of the slot.
                float drawW = Math.Min(maxImgW, maxImgH * aspectRatio);
                float drawH = Math.Min(maxImgH, maxImgW / aspectRatio);

                // Center horizontally within the slot
                float drawX = slotX + (slotW - drawW) / 2f;

                // The image sits at the top of its slot, with width and height no larger than the
                // 224x254 box.
                currentGraphics!.DrawImage(pdfImage, new RectangleF(drawX, slotY, drawW, drawH));

                // Caption: road name + road number
                var caption = !string.IsNullOrWhiteSpace(item.RoadNumber)
                    ? $"{item.RoadName} {item.RoadNumber}"
                    : item.RoadName ?? "Item";

                // The caption is placed at maxImgH below the slot top, not at drawH, so captions
                // line up across a row whatever height each image ends up.
                currentGraphics.DrawString(caption, _labelFont, PdfBrushes.Black,
                    new RectangleF(slotX, slotY + maxImgH + 4, slotW, 16),
                    new PdfStringFormat { Alignment = PdfTextAlignment.Center });

                // Manufacturer - Scale line
                var sub = new List<string>();
                // Only non-blank manufacturer and scale values are added, so the line may hold
                // one, two or no parts.
                if (!string.IsNullOrWhiteSpace(item.Manufacturer)) sub.Add(item.Manufacturer!);
                if (!string.IsNullOrWhiteSpace(item.Scale)) sub.Add(item.Scale!);
                if (sub.Count > 0)
                {
                    currentGraphics.DrawString(string.Join("  -  ", sub), _smallFont, _grayDark,
                        new RectangleF(slotX, slotY + maxImgH + 22, slotW, 14),
                        new PdfStringFormat { Alignment = PdfTextAlignment.Center });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to render photo for RollingStock {ItemId} in PDF gallery", item.Id);
            }
        }

        // Reports the number of downloaded photos, which can exceed the number actually drawn when
        // some images failed to render.
        _logger.LogInformation(
            "Embedded {PhotoCount} photos into PDF gallery", bytesByItem.Count);
    }
}
