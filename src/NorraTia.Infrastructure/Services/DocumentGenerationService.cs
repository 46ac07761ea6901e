/*
 * Produces reports and data exports for an organization's rolling-stock inventory and maintenance
 * records, as PDF (Syncfusion.Pdf), Excel (Syncfusion.XlsIO), CSV (CsvHelper), JSON, XML or plain
 * text, each returned as an ExportResult holding the bytes, a dated file name and a record count.
 * GenerateReportAsync routes a report type to a Generate*ReportAsync method, which loads rows
 * through GetInventoryItemsAsync or a maintenance query and then picks a format-specific builder.
 * PDF builders share a fixed layout: AddHeader, then AddSummarySection, then an optional
 * paginating grid, then AddFooter once all pages exist. Successful reports can be recorded through
 * SaveToHistoryAsync, and the history methods list or soft-delete those records.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using System.Security;
using System.Text;
using System.Text.Json;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Grid;
using Syncfusion.XlsIO;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Syncfusion-based PDF, Excel, and CSV generation service.
/// </summary>
public partial class DocumentGenerationService : IDocumentGenerationService
{
    /// <summary>
    /// Injected dependencies: the database context used by every query and the save calls, the
    /// current-user service read only when saving history, and the logger used for report failures.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DocumentGenerationService> _logger;

    // Standard fonts
    private static readonly PdfStandardFont TitleFont = new(PdfFontFamily.Helvetica, 20, PdfFontStyle.Bold);
    /// <summary>
    /// Fonts and the brush are static, so every instance shares them; AddHeader, AddSummarySection,
    /// the insurance notice and AddFooter draw with them.
    /// </summary>
    private static readonly PdfStandardFont SectionFont = new(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
    private static readonly PdfStandardFont BodyFont = new(PdfFontFamily.Helvetica, 10);
    private static readonly PdfStandardFont SmallFont = new(PdfFontFamily.Helvetica, 8);

    // Brushes
    private static readonly PdfBrush BlueBrush = new PdfSolidBrush(Syncfusion.Drawing.Color.FromArgb(26, 86, 148));

    public DocumentGenerationService(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<DocumentGenerationService> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    #region Report Generation

    /// <summary>
    /// Dispatches on the report type and converts any exception, including one from saving history,
    /// into a failed ExportResult rather than letting it propagate. A report type with no branch
    /// also returns a failure instead of throwing.
    /// </summary>
    public async Task<ExportResult> GenerateReportAsync(
        ReportRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Each branch awaits its generator; the discard arm builds the failure directly, so no
            // database work happens for an unsupported type.
            var result = request.ReportType switch
            {
                ReportType.Inventory => await GenerateInventoryReportAsync(request, cancellationToken),
                ReportType.Valuation => await GenerateValuationReportAsync(request, cancellationToken),
                ReportType.Insurance => await GenerateInsuranceReportAsync(request, cancellationToken),
                ReportType.Tax => await GenerateTaxReportAsync(request, cancellationToken),
                ReportType.Maintenance => await GenerateMaintenanceReportAsync(request, cancellationToken),
                _ => ExportResult.Failure($"Report type {request.ReportType} not yet implemented")
            };

            // History is written only for a successful result and only when the caller asked, so
            // failed or unsaved reports leave no GeneratedDocument row.
            if (result.Success && request.SaveToHistory)
            {
                await SaveToHistoryAsync(request, result, cancellationToken);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Logs with the report type and organization id as structured values, then returns the
            // exception message inside the failure result.
            _logger.LogError(ex, "Error generating {ReportType} report for org {OrgId}",
                request.ReportType, request.OrganizationId);
            return ExportResult.Failure($"Error generating report: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the catalog in memory on every call with no database query, so the result is the same
    /// five entries for any organization id; Task.FromResult wraps it because nothing is awaited.
    /// </summary>
    public Task<IReadOnlyList<ReportTypeInfo>> GetAvailableReportTypesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var reports = new List<ReportTypeInfo>
        {
            new()
            {
                Type = ReportType.Inventory,
                Name = "Inventory Report",
                Description = "Complete listing of all items in your collection",
                IconCss = "fas fa-list text-blue-500",
                AvailableFormats = GetAvailableFormats(ReportType.Inventory),
                RequiresPremium = false,
                IsAvailable = true
            },
            new()
            {
                Type = ReportType.Valuation,
                Name = "Valuation Report",
                Description = "Collection value analysis with appreciation tracking",
                IconCss = "fas fa-chart-line text-emerald-500",
                AvailableFormats = GetAvailableFormats(ReportType.Valuation),
                RequiresPremium = false,
                IsAvailable = true
            },
            new()
            {
                Type = ReportType.Insurance,
                Name = "Insurance Report",
                Description = "Professional insurance documentation with valuations",
                IconCss = "fas fa-shield-alt text-purple-500",
                AvailableFormats = GetAvailableFormats(ReportType.Insurance),
                RequiresPremium = true,
                IsAvailable = true
            },
            new()
            {
                Type = ReportType.Tax,
                Name = "Tax Report",
                Description = "Acquisitions, sales, and hobby deduction documentation",
                IconCss = "fas fa-file-invoice-dollar text-amber-500",
                AvailableFormats = GetAvailableFormats(ReportType.Tax),
                RequiresPremium = true,
                IsAvailable = true
            },
            new()
            {
                Type = ReportType.Maintenance,
                Name = "Maintenance Report",
                Description = "Service history and upcoming maintenance schedules",
                IconCss = "fas fa-wrench text-orange-500",
                AvailableFormats = GetAvailableFormats(ReportType.Maintenance),
                RequiresPremium = false,
                IsAvailable = true
            }
        };

        // The explicit generic argument is needed so the List is returned as the read-only
        // interface the signature promises.
        return Task.FromResult<IReadOnlyList<ReportTypeInfo>>(reports);
    }

    #endregion

    #region Data Export

    /// <summary>
    /// Exports the filtered inventory in the requested format without writing history; the record
    /// count is the number of rows loaded.
    /// </summary>
    public async Task<ExportResult> ExportInventoryAsync(
        ExportInventoryRequest request,
        CancellationToken cancellationToken = default)
    {
        var items = await GetInventoryItemsAsync(request.OrganizationId, request, cancellationToken);
        // The date stamp uses UTC, and the extension comes from the requested format, so the name
        // reflects the request rather than which builder produced the bytes.
        var fileName = $"inventory-export-{DateTime.UtcNow:yyyy-MM-dd}{request.Format.GetFileExtension()}";

        // Formats with no arm of their own, Pdf among them, are served by the CSV builder.
        var content = request.Format switch
        {
            ExportFormat.Csv => GenerateInventoryCsv(items),
            ExportFormat.Excel => GenerateInventoryExcel(items),
            ExportFormat.Json => GenerateInventoryJson(items),
            ExportFormat.Xml => GenerateInventoryXml(items),
            ExportFormat.Text => GenerateInventoryText(items),
            _ => GenerateInventoryCsv(items)
        };

        // Record count is the number of loaded items, so an empty organization yields a successful
        // result with a header-only or empty payload and count 0.
        return ExportResult.Ok(content, fileName, request.Format, items.Count);
    }

    /// <summary>
    /// Builds a JSON document of the user's profile fields; the only failure case is a user id that
    /// matches no row.
    /// </summary>
    public async Task<ExportResult> ExportGdprDataAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Looks the user up directly by id; no organization scoping or current-user check happens
        // here.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            return ExportResult.Failure("User not found");
        }

        // An anonymous object keeps the output shape to exactly these fields plus the export
        // timestamp; property names serialize as written here because the options set no naming
        // policy.
        var data = new
        {
            ExportDate = DateTime.UtcNow,
            User = new
            {
                user.Email,
                user.UserName,
                user.FirstName,
                user.LastName,
                user.CreatedAt
            },
        };

        // Indented output; the resulting string is encoded as UTF-8 without a byte-order mark.
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        var content = Encoding.UTF8.GetBytes(json);
        var fileName = $"gdpr-export-{DateTime.UtcNow:yyyy-MM-dd}.json";

        // The record count is fixed at 1 because the export always describes a single user.
        return ExportResult.Ok(content, fileName, ExportFormat.Json, 1);
    }

    /// <summary>
    /// Writes an XML roster of the organization's non-deleted locomotives; other rolling-stock
    /// types are excluded by the query, not by the loop.
    /// </summary>
    public async Task<ExportResult> ExportJmriRosterAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Materializes the whole list before building the string, so the record count and the
        // number of locomotive elements always match.
        var items = await _context.RollingStocks
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null && rs.Type == RollingStockType.Locomotive)
            .ToListAsync(cancellationToken);

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<roster-config xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
        sb.AppendLine("  <roster>");

        foreach (var loco in items)
        {
            // Road name and number are XML-escaped once and reused in both the id and the separate
            // attributes; the id joins them with a single space, for example "Road 42".
            var roadName = SecurityElement.Escape(loco.RoadName);
            var roadNumber = SecurityElement.Escape(loco.RoadNumber);
            sb.AppendLine($"    <locomotive id=\"{roadName} {roadNumber}\" roadName=\"{roadName}\" roadNumber=\"{roadNumber}\">");
            // The decoder element is written when either value is present; the missing one is
            // filled with "Unknown", so a model with no manufacturer still gets both attributes.
            if (!string.IsNullOrEmpty(loco.DecoderModel) || !string.IsNullOrEmpty(loco.DecoderManufacturer))
            {
                sb.AppendLine($"      <decoder model=\"{SecurityElement.Escape(loco.DecoderModel ?? "Unknown")}\" family=\"{SecurityElement.Escape(loco.DecoderManufacturer ?? "Unknown")}\"/>");
            }
            // The address element is omitted entirely for a null or empty address rather than
            // written empty.
            if (!string.IsNullOrEmpty(loco.DccAddress))
            {
                sb.AppendLine($"      <dccAddress>{SecurityElement.Escape(loco.DccAddress)}</dccAddress>");
            }
            sb.AppendLine("    </locomotive>");
        }

        sb.AppendLine("  </roster>");
        sb.AppendLine("</roster-config>");

        var content = Encoding.UTF8.GetBytes(sb.ToString());
        var fileName = $"jmri-roster-{DateTime.UtcNow:yyyy-MM-dd}.xml";

        return ExportResult.Ok(content, fileName, ExportFormat.Xml, items.Count);
    }

    #endregion

    #region Document History

    /// <summary>
    /// Returns at most count entries for the organization, newest first, skipping soft-deleted
    /// rows; the projection runs in the query so only the listed columns are read.
    /// </summary>
    public async Task<IReadOnlyList<GeneratedDocumentInfo>> GetRecentDocumentsAsync(
        Guid organizationId,
        int count = 20,
        CancellationToken cancellationToken = default)
    {
        // Ordering happens before Take, so the limit keeps the most recent documents; with the
        // default of 20 and 50 stored rows, the 20 latest come back.
        return await _context.GeneratedDocuments
            .Where(d => d.OrganizationId == organizationId && d.DeletedAt == null)
            .OrderByDescending(d => d.CreatedAt)
            .Take(count)
            .Select(d => new GeneratedDocumentInfo
            {
                Id = d.Id,
                FileName = d.FileName,
                FileSizeBytes = d.FileSizeBytes,
                RecordCount = d.RecordCount,
                GeneratedAt = d.CreatedAt,
                ExpiresAt = d.ExpiresAt,
                DownloadUrl = d.BlobUrl
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Always completes with a failure result; no lookup is made and the id and token are not read.
    /// </summary>
    public Task<ExportResult> GetDocumentByIdAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(ExportResult.Failure("Document retrieval not yet implemented"));
    }

    /// <summary>
    /// Soft-deletes a history record and reports whether anything changed.
    /// </summary>
    public async Task<bool> DeleteDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        var document = await _context.GeneratedDocuments
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null, cancellationToken);

        // Returns false both for an unknown id and for a record already deleted, since the query
        // skips rows with DeletedAt set.
        if (document is null)
        {
            return false;
        }

        // MarkDeleted changes the tracked entity, and SaveChangesAsync persists that change;
        // without the save the deletion would be lost.
        document.MarkDeleted();
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    #endregion

    #region Report Implementation

    /// <summary>
    /// Builds an inventory report; the scale and type filters from the report request are copied
    /// into an export request so the shared loader can be reused.
    /// </summary>
    private async Task<ExportResult> GenerateInventoryReportAsync(
        ReportRequest request,
        CancellationToken ct)
    {
        // The organization id is passed both directly and inside the request; the loader filters
        // on the direct argument.
        var items = await GetInventoryItemsAsync(request.OrganizationId, new ExportInventoryRequest
        {
            OrganizationId = request.OrganizationId,
            ScaleFilter = request.ScaleFilter,
            TypeFilter = request.TypeFilter
        }, ct);

        // Report file names use a capitalized, underscore-separated prefix, unlike the lowercase
        // hyphenated export names.
        var fileName = $"Inventory_Report_{DateTime.UtcNow:yyyy-MM-dd}{request.Format.GetFileExtension()}";

        // Pdf is the only asynchronous branch because the PDF builder loads the organization name;
        // Xml has no arm here and falls through to CSV.
        var content = request.Format switch
        {
            ExportFormat.Pdf => await GenerateInventoryPdfAsync(items, request.OrganizationId, ct),
            ExportFormat.Csv => GenerateInventoryCsv(items),
            ExportFormat.Excel => GenerateInventoryExcel(items),
            ExportFormat.Json => GenerateInventoryJson(items),
            ExportFormat.Text => GenerateInventoryText(items),
            _ => GenerateInventoryCsv(items)
        };

        return ExportResult.Ok(content, fileName, request.Format, items.Count);
    }

    /// <summary>
    /// Loads every non-deleted item for the organization with no filters and renders purchase price
    /// against current value.
    /// </summary>
    private async Task<ExportResult> GenerateValuationReportAsync(
        ReportRequest request,
        CancellationToken ct)
    {
        // Only the organization id is set, so no scale filter applies to valuation figures.
        var items = await GetInventoryItemsAsync(request.OrganizationId, new ExportInventoryRequest
        {
            OrganizationId = request.OrganizationId
        }, ct);

        var fileName = $"Valuation_Report_{DateTime.UtcNow:yyyy-MM-dd}{request.Format.GetFileExtension()}";

        var content = request.Format switch
        {
            ExportFormat.Pdf => await GenerateValuationPdfAsync(items, request.OrganizationId, ct),
            ExportFormat.Csv => GenerateValuationCsv(items),
            ExportFormat.Excel => GenerateValuationExcel(items),
            ExportFormat.Json => GenerateValuationJson(items),
            _ => GenerateValuationCsv(items)
        };

        return ExportResult.Ok(content, fileName, request.Format, items.Count);
    }

    /// <summary>
    /// Always produces a PDF whatever format was requested: the extension, builder and format in
    /// the result are all fixed to Pdf.
    /// </summary>
    private async Task<ExportResult> GenerateInsuranceReportAsync(
        ReportRequest request,
        CancellationToken ct)
    {
        var items = await GetInventoryItemsAsync(request.OrganizationId, new ExportInventoryRequest
        {
            OrganizationId = request.OrganizationId
        }, ct);

        // The .pdf extension is hard-coded to match the fixed PDF output.
        var fileName = $"Insurance_Report_{DateTime.UtcNow:yyyy-MM-dd}.pdf";
        var content = await GenerateInsurancePdfAsync(items, request.OrganizationId, ct);

        return ExportResult.Ok(content, fileName, ExportFormat.Pdf, items.Count);
    }

    /// <summary>
    /// Loads all non-deleted items; the start and end dates only reach the PDF builder, where they
    /// shape the title.
    /// </summary>
    private async Task<ExportResult> GenerateTaxReportAsync(
        ReportRequest request,
        CancellationToken ct)
    {
        var items = await GetInventoryItemsAsync(request.OrganizationId, new ExportInventoryRequest
        {
            OrganizationId = request.OrganizationId
        }, ct);

        var fileName = $"Tax_Report_{DateTime.UtcNow:yyyy-MM-dd}{request.Format.GetFileExtension()}";

        // Start and end dates are passed only to the PDF builder; the CSV and Excel outputs list
        // every item loaded.
        var content = request.Format switch
        {
            ExportFormat.Pdf => await GenerateTaxPdfAsync(items, request.OrganizationId, request.StartDate, request.EndDate, ct),
            ExportFormat.Csv => GenerateTaxCsv(items),
            ExportFormat.Excel => GenerateTaxExcel(items),
            _ => GenerateTaxCsv(items)
        };

        return ExportResult.Ok(content, fileName, request.Format, items.Count);
    }

    /// <summary>
    /// Reports maintenance records rather than inventory items, so it queries its own table instead
    /// of using GetInventoryItemsAsync.
    /// </summary>
    private async Task<ExportResult> GenerateMaintenanceReportAsync(
        ReportRequest request,
        CancellationToken ct)
    {
        // Include loads each record's inventory item so the builders can print road name and
        // number; records without a completed date sort by their creation time, newest first.
        var maintenanceRecords = await _context.MaintenanceRecords
            .Where(mr => mr.OrganizationId == request.OrganizationId && mr.DeletedAt == null)
            .Include(mr => mr.InventoryItem)
            .OrderByDescending(mr => mr.CompletedDate ?? mr.CreatedAt)
            .ToListAsync(ct);

        var fileName = $"Maintenance_Report_{DateTime.UtcNow:yyyy-MM-dd}{request.Format.GetFileExtension()}";

        var content = request.Format switch
        {
            ExportFormat.Pdf => GenerateMaintenancePdf(maintenanceRecords),
            ExportFormat.Csv => GenerateMaintenanceCsv(maintenanceRecords),
            ExportFormat.Excel => GenerateMaintenanceExcel(maintenanceRecords),
            _ => GenerateMaintenanceCsv(maintenanceRecords)
        };

        // Record count is the number of maintenance records, not the number of distinct items
        // serviced.
        return ExportResult.Ok(content, fileName, request.Format, maintenanceRecords.Count);
    }

    #endregion

    #region PDF Generation

    /// <summary>
    /// Renders the inventory PDF: header, three summary lines, then a paginating item grid, with
    /// footers added last so they cover every page the grid creates.
    /// </summary>
    private async Task<byte[]> GenerateInventoryPdfAsync(
        List<InventoryExportItem> items,
        Guid orgId,
        CancellationToken ct)
    {
        // FindAsync takes the key as an object array; a missing organization leaves org null, and
        // the header then omits the name line.
        var org = await _context.Organizations.FindAsync(new object[] { orgId }, ct);

        // The document is disposed at the end of the method, after its bytes have been copied out
        // of the stream.
        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // Header
        float y = AddHeader(graphics, "Inventory Report", org?.Name);

        // Summary section
        y = AddSummarySection(graphics, y, new Dictionary<string, string>
        {
            ["Total Items"] = items.Count.ToString(),
            ["Total Value"] = items.Sum(i => i.CurrentValue).ToString("C"),
            ["Average Value"] = (items.Count > 0 ? items.Average(i => i.CurrentValue) : 0m).ToString("C")
        });

        // Inventory table
        AddInventoryGrid(page, y, items);

        // Footer
        AddFooter(document);

        // Save writes the complete PDF into memory and ToArray copies it out before either object
        // is disposed.
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders only the header and a summary block; the appreciation percentage is relative to the
    /// total purchase price.
    /// </summary>
    private async Task<byte[]> GenerateValuationPdfAsync(
        List<InventoryExportItem> items,
        Guid orgId,
        CancellationToken ct)
    {
        var org = await _context.Organizations.FindAsync(new object[] { orgId }, ct);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        float y = AddHeader(graphics, "Valuation Report", org?.Name);

        var totalOriginal = items.Sum(i => i.PurchasePrice);
        var totalCurrent = items.Sum(i => i.CurrentValue);
        var appreciation = totalCurrent - totalOriginal;
        // The percentage is guarded against a zero total purchase price, giving 0 instead of a
        // division error. Example: purchases totalling 1000 and current value 1250 give
        // appreciation 250 and 25.0%.
        var appreciationPct = totalOriginal > 0 ? (appreciation / totalOriginal) * 100 : 0;

        y = AddSummarySection(graphics, y, new Dictionary<string, string>
        {
            ["Total Items"] = items.Count.ToString(),
            ["Total Purchase Price"] = totalOriginal.ToString("C"),
            ["Total Current Value"] = totalCurrent.ToString("C"),
            ["Total Appreciation"] = $"{appreciation:C} ({appreciationPct:F1}%)"
        });

        AddFooter(document);

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders an insurance summary page using current value as the replacement value.
    /// </summary>
    private async Task<byte[]> GenerateInsurancePdfAsync(
        List<InventoryExportItem> items,
        Guid orgId,
        CancellationToken ct)
    {
        var org = await _context.Organizations.FindAsync(new object[] { orgId }, ct);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        float y = AddHeader(graphics, "Insurance Documentation", org?.Name);

        // The notice is drawn at the y position returned by AddHeader, before the summary metrics.
        graphics.DrawString("This document certifies the inventory and valuations listed below for insurance purposes.",
            BodyFont, PdfBrushes.DarkGray, new Syncfusion.Drawing.PointF(50, y));
        // Leaves 30 points below the notice so the summary lines start clear of it: 130 becomes
        // 160.
        y += 30;

        y = AddSummarySection(graphics, y, new Dictionary<string, string>
        {
            ["Total Items"] = items.Count.ToString(),
            ["Total Replacement Value"] = items.Sum(i => i.CurrentValue).ToString("C"),
            ["Report Date"] = DateTime.UtcNow.ToString("MMMM d, yyyy"),
            ["Valid Until"] = DateTime.UtcNow.AddYears(1).ToString("MMMM d, yyyy")
        });

        AddFooter(document);

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the tax summary; the dates only change the title text.
    /// </summary>
    private async Task<byte[]> GenerateTaxPdfAsync(
        List<InventoryExportItem> items,
        Guid orgId,
        DateOnly? startDate,
        DateOnly? endDate,
        CancellationToken ct)
    {
        var org = await _context.Organizations.FindAsync(new object[] { orgId }, ct);

        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // A period is shown only when both dates are given; with only one date, or none, the title
        // reads "All Time".
        var reportPeriod = startDate.HasValue && endDate.HasValue
            ? $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}"
            : "All Time";

        float y = AddHeader(graphics, $"Tax Report - {reportPeriod}", org?.Name);

        y = AddSummarySection(graphics, y, new Dictionary<string, string>
        {
            ["Acquisitions This Period"] = items.Count.ToString(),
            ["Total Acquisition Cost"] = items.Sum(i => i.PurchasePrice).ToString("C"),
            ["Current Total Value"] = items.Sum(i => i.CurrentValue).ToString("C")
        });

        AddFooter(document);

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders maintenance records in a five-column grid with a computed date range; it takes no
    /// organization, so the header has no name line.
    /// </summary>
    private byte[] GenerateMaintenancePdf(List<MaintenanceRecord> records)
    {
        using var document = new PdfDocument();
        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // Passing null for the organization name skips the name line in AddHeader; the returned
        // offset is still 130.
        float y = AddHeader(graphics, "Maintenance Report", null);

        // The date range considers only records with a completed date and formats them with the
        // short date pattern of the current culture; if none are completed it shows "N/A" rather
        // than calling Min on an empty sequence.
        y = AddSummarySection(graphics, y, new Dictionary<string, string>
        {
            ["Total Service Records"] = records.Count.ToString(),
            ["Date Range"] = records.Any(r => r.CompletedDate.HasValue)
                ? $"{records.Where(r => r.CompletedDate.HasValue).Min(r => r.CompletedDate)!:d} - {records.Where(r => r.CompletedDate.HasValue).Max(r => r.CompletedDate)!:d}"
                : "N/A"
        });

        // Maintenance grid
        var grid = new PdfGrid();
        // Five columns must match the five header cells and row cells set below; indexing a sixth
        // cell would fail.
        grid.Columns.Add(5);

        var headerRow = grid.Headers.Add(1)[0];
        headerRow.Cells[0].Value = "Date";
        headerRow.Cells[1].Value = "Item";
        headerRow.Cells[2].Value = "Type";
        headerRow.Cells[3].Value = "Description";
        headerRow.Cells[4].Value = "Cost";

        foreach (var record in records)
        {
            var row = grid.Rows.Add();
            // Uses the completion date when set, otherwise the creation time, matching the
            // ordering used by the query.
            row.Cells[0].Value = (record.CompletedDate ?? record.CreatedAt).ToString("d");
            // A record with no loaded item yields a single space, since both null-conditional
            // parts become empty strings.
            row.Cells[1].Value = $"{record.InventoryItem?.RoadName} {record.InventoryItem?.RoadNumber}";
            row.Cells[2].Value = record.MaintenanceType.ToString();
            row.Cells[3].Value = record.Description ?? "";
            row.Cells[4].Value = record.ActualCost?.ToString("C") ?? "";
        }

        // Paginate with FitPage lets a long grid continue onto new pages instead of being clipped
        // at the bottom of the first.
        var layoutFormat = new PdfLayoutFormat
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage
        };

        // Drawing may add pages to the document, which is why AddFooter runs only afterwards.
        grid.Draw(page, new Syncfusion.Drawing.PointF(50, y), layoutFormat);

        // AddFooter numbers pages using the count that exists at this point, so it must run after
        // all content has been drawn.
        AddFooter(document);

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    #endregion

    #region CSV Generation

    /// <summary>
    /// Writes one CSV row per item with columns taken from InventoryExportItem's public members,
    /// under invariant-culture formatting, so decimals always use a period.
    /// </summary>
    private byte[] GenerateInventoryCsv(List<InventoryExportItem> items)
    {
        using var stream = new MemoryStream();
        // UTF8Encoding(true) writes a byte-order mark at the start of the output.
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteRecords(items);
        // Flush pushes the buffered CsvWriter and StreamWriter data into the memory stream;
        // without it the array could be empty or truncated.
        csv.Flush();

        // The array is taken while the writers are still open, which the preceding Flush makes
        // complete.
        return stream.ToArray();
    }

    #endregion

    #region Excel Generation

    /// <summary>
    /// Builds a one-sheet xlsx workbook: a bold header row, then one row per item starting at row
    /// 2, with prices as numeric cells.
    /// </summary>
    private byte[] GenerateInventoryExcel(List<InventoryExportItem> items)
    {
        // ExcelEngine is disposed when the method ends, which releases the workbook after it has
        // been saved to the stream.
        using var engine = new ExcelEngine();
        var excelApp = engine.Excel;
        // Setting the default version to Xlsx makes the workbook save in that format.
        excelApp.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelApp.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Inventory";

        // Headers
        string[] headers = ["Road Name", "Road Number", "Manufacturer", "Scale", "Type", "Condition", "Purchase Price", "Current Value"];
        // Range indexes are 1-based, so array index col maps to column col + 1.
        for (int col = 0; col < headers.Length; col++)
        {
            sheet.Range[1, col + 1].Text = headers[col];
            sheet.Range[1, col + 1].CellStyle.Font.Bold = true;
        }

        // Data
        int row = 2;
        foreach (var item in items)
        {
            sheet.Range[row, 1].Text = item.RoadName;
            sheet.Range[row, 2].Text = item.RoadNumber;
            sheet.Range[row, 3].Text = item.Manufacturer;
            sheet.Range[row, 4].Text = item.Scale;
            sheet.Range[row, 5].Text = item.Type;
            sheet.Range[row, 6].Text = item.Condition;
            // Decimal prices are converted to double because numeric cells hold doubles; very
            // precise decimal values may be rounded.
            sheet.Range[row, 7].Number = (double)item.PurchasePrice;
            sheet.Range[row, 8].Number = (double)item.CurrentValue;
            row++;
        }

        // Column widths are fitted after all rows are written so the widest value in each column
        // counts.
        sheet.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    #endregion

    #region Other Export Formats

    /// <summary>
    /// Serializes the items with indented formatting and returns UTF-8 bytes without a byte-order
    /// mark.
    /// </summary>
    private byte[] GenerateInventoryJson(List<InventoryExportItem> items)
    {
        var json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
        return Encoding.UTF8.GetBytes(json);
    }

    /// <summary>
    /// Builds XML by string concatenation; text fields go through SecurityElement.Escape, while Id,
    /// Type and CurrentValue are written unescaped.
    /// </summary>
    private byte[] GenerateInventoryXml(List<InventoryExportItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<inventory>");

        foreach (var item in items)
        {
            // The item id is written as an XML attribute, with one element per selected field
            // nested below it.
            sb.AppendLine($"  <item id=\"{item.Id}\">");
            sb.AppendLine($"    <roadName>{SecurityElement.Escape(item.RoadName)}</roadName>");
            sb.AppendLine($"    <roadNumber>{SecurityElement.Escape(item.RoadNumber)}</roadNumber>");
            sb.AppendLine($"    <manufacturer>{SecurityElement.Escape(item.Manufacturer)}</manufacturer>");
            sb.AppendLine($"    <scale>{SecurityElement.Escape(item.Scale)}</scale>");
            sb.AppendLine($"    <type>{item.Type}</type>");
            // The value is formatted with the current culture, so its decimal separator depends on
            // the server's culture.
            sb.AppendLine($"    <currentValue>{item.CurrentValue}</currentValue>");
            sb.AppendLine("  </item>");
        }

        sb.AppendLine("</inventory>");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Produces a plain-text listing: a dated title, 60-character separators, totals, then one line
    /// per item.
    /// </summary>
    private byte[] GenerateInventoryText(List<InventoryExportItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"INVENTORY REPORT - {DateTime.UtcNow:yyyy-MM-dd}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine($"Total Items: {items.Count}");
        sb.AppendLine($"Total Value: {items.Sum(i => i.CurrentValue):C}");
        sb.AppendLine(new string('-', 60));

        foreach (var item in items)
        {
            sb.AppendLine($"{item.RoadName} {item.RoadNumber} - {item.Manufacturer} - {item.CurrentValue:C}");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Projects each item to an anonymous row adding appreciation (current value minus purchase
    /// price) and writes it as UTF-8 CSV with a byte-order mark.
    /// </summary>
    private byte[] GenerateValuationCsv(List<InventoryExportItem> items)
    {
        // Property names become the CSV header; the projection is lazy and is only run when
        // WriteRecords enumerates it.
        var records = items.Select(i => new
        {
            i.RoadName,
            i.RoadNumber,
            i.Manufacturer,
            PurchasePrice = i.PurchasePrice,
            CurrentValue = i.CurrentValue,
            Appreciation = i.CurrentValue - i.PurchasePrice
        });

        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteRecords(records);
        csv.Flush();

        return stream.ToArray();
    }

    /// <summary>
    /// Builds a Valuations sheet with the same header-then-rows pattern as the inventory workbook,
    /// plus a computed appreciation column.
    /// </summary>
    private byte[] GenerateValuationExcel(List<InventoryExportItem> items)
    {
        using var engine = new ExcelEngine();
        var excelApp = engine.Excel;
        excelApp.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelApp.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Valuations";

        // Headers
        string[] headers = ["Road Name", "Road Number", "Purchase Price", "Current Value", "Appreciation"];
        for (int col = 0; col < headers.Length; col++)
        {
            sheet.Range[1, col + 1].Text = headers[col];
            sheet.Range[1, col + 1].CellStyle.Font.Bold = true;
        }

        int row = 2;
        foreach (var item in items)
        {
            sheet.Range[row, 1].Text = item.RoadName;
            sheet.Range[row, 2].Text = item.RoadNumber;
            sheet.Range[row, 3].Number = (double)item.PurchasePrice;
            sheet.Range[row, 4].Number = (double)item.CurrentValue;
            // Appreciation is computed in decimal before the conversion; an item bought for 100
            // now worth 80 shows -20.
            sheet.Range[row, 5].Number = (double)(item.CurrentValue - item.PurchasePrice);
            row++;
        }

        sheet.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Serializes camel-case anonymous rows with id, prices and appreciation; the names come from
    /// the anonymous type, not from a naming policy.
    /// </summary>
    private byte[] GenerateValuationJson(List<InventoryExportItem> items)
    {
        var data = items.Select(i => new
        {
            id = i.Id,
            roadName = i.RoadName,
            roadNumber = i.RoadNumber,
            purchasePrice = i.PurchasePrice,
            currentValue = i.CurrentValue,
            appreciation = i.CurrentValue - i.PurchasePrice
        });

        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Writes tax CSV rows: cost basis is the purchase price, fair market value is the current
    /// value, and unrealized gain is their difference.
    /// </summary>
    private byte[] GenerateTaxCsv(List<InventoryExportItem> items)
    {
        // A missing purchase date becomes a null AcquisitionDate, which leaves that CSV field
        // empty.
        var records = items.Select(i => new
        {
            i.RoadName,
            i.RoadNumber,
            AcquisitionDate = i.PurchaseDate?.ToString("yyyy-MM-dd"),
            CostBasis = i.PurchasePrice,
            FairMarketValue = i.CurrentValue,
            UnrealizedGain = i.CurrentValue - i.PurchasePrice
        });

        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteRecords(records);
        csv.Flush();

        return stream.ToArray();
    }

    /// <summary>
    /// Builds a Tax Report sheet with a combined item column and a real date cell for the
    /// acquisition date.
    /// </summary>
    private byte[] GenerateTaxExcel(List<InventoryExportItem> items)
    {
        using var engine = new ExcelEngine();
        var excelApp = engine.Excel;
        excelApp.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelApp.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Tax Report";

        string[] headers = ["Item", "Acquisition Date", "Cost Basis", "Current FMV", "Unrealized Gain"];
        for (int col = 0; col < headers.Length; col++)
        {
            sheet.Range[1, col + 1].Text = headers[col];
            sheet.Range[1, col + 1].CellStyle.Font.Bold = true;
        }

        int row = 2;
        foreach (var item in items)
        {
            sheet.Range[row, 1].Text = $"{item.RoadName} {item.RoadNumber}";
            // Items without a purchase date get DateTime.MinValue in the date cell rather than an
            // empty one.
            sheet.Range[row, 2].DateTime = item.PurchaseDate ?? DateTime.MinValue;
            sheet.Range[row, 3].Number = (double)item.PurchasePrice;
            sheet.Range[row, 4].Number = (double)item.CurrentValue;
            sheet.Range[row, 5].Number = (double)(item.CurrentValue - item.PurchasePrice);
            row++;
        }

        sheet.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes maintenance rows as CSV, using the completion date when present and otherwise the
    /// creation time.
    /// </summary>
    private byte[] GenerateMaintenanceCsv(List<MaintenanceRecord> maintenanceRecords)
    {
        // Description and ActualCost keep their nullable values, so absent ones become empty CSV
        // fields.
        var records = maintenanceRecords.Select(r => new
        {
            Item = $"{r.InventoryItem?.RoadName} {r.InventoryItem?.RoadNumber}",
            Date = r.CompletedDate ?? r.CreatedAt,
            Type = r.MaintenanceType.ToString(),
            r.Description,
            r.ActualCost
        });

        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteRecords(records);
        csv.Flush();

        return stream.ToArray();
    }

    /// <summary>
    /// Builds a Maintenance sheet from the already ordered records, with dates as date cells and
    /// cost as a number.
    /// </summary>
    private byte[] GenerateMaintenanceExcel(List<MaintenanceRecord> maintenanceRecords)
    {
        using var engine = new ExcelEngine();
        var excelApp = engine.Excel;
        excelApp.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelApp.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Maintenance";

        string[] headers = ["Item", "Date", "Type", "Description", "Cost"];
        for (int col = 0; col < headers.Length; col++)
        {
            sheet.Range[1, col + 1].Text = headers[col];
            sheet.Range[1, col + 1].CellStyle.Font.Bold = true;
        }

        int row = 2;
        foreach (var record in maintenanceRecords)
        {
            sheet.Range[row, 1].Text = $"{record.InventoryItem?.RoadName} {record.InventoryItem?.RoadNumber}";
            sheet.Range[row, 2].DateTime = record.CompletedDate ?? record.CreatedAt;
            sheet.Range[row, 3].Text = record.MaintenanceType.ToString();
            sheet.Range[row, 4].Text = record.Description ?? "";
            // A missing actual cost is written as 0, unlike the CSV, where it stays empty.
            sheet.Range[row, 5].Number = (double)(record.ActualCost ?? 0);
            row++;
        }

        sheet.UsedRange.AutofitColumns();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Shared loader for the inventory-based outputs: non-deleted items of one organization, an
    /// optional exact scale match, ordered by road name then road number, and projected to export
    /// rows.
    /// </summary>
    private async Task<List<InventoryExportItem>> GetInventoryItemsAsync(
        Guid orgId,
        ExportInventoryRequest request,
        CancellationToken ct)
    {
        // The organization filter uses the orgId argument, not request.OrganizationId.
        var query = _context.RollingStocks
            .Where(rs => rs.OrganizationId == orgId && rs.DeletedAt == null);

        // A null or empty scale filter applies no scale condition, so all scales are returned.
        if (!string.IsNullOrEmpty(request.ScaleFilter))
            query = query.Where(rs => rs.Scale == request.ScaleFilter);

        // Null text columns become empty strings and null prices become 0, so the builders can
        // format and sum without null checks; a null purchase date stays null.
        return await query
            .OrderBy(rs => rs.RoadName)
            .ThenBy(rs => rs.RoadNumber)
            .Select(rs => new InventoryExportItem
            {
                Id = rs.Id,
                RoadName = rs.RoadName ?? "",
                RoadNumber = rs.RoadNumber ?? "",
                Manufacturer = rs.Manufacturer ?? "",
                Scale = rs.Scale ?? "",
                Type = rs.Type.ToString(),
                Condition = rs.Condition.ToString(),
                PurchasePrice = rs.PurchasePrice ?? 0,
                CurrentValue = rs.CurrentValue ?? 0,
                PurchaseDate = rs.PurchaseDate
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Records a generated report as a GeneratedDocument row that expires after 30 days, and stamps
    /// its id onto the result.
    /// </summary>
    private async Task SaveToHistoryAsync(
        ReportRequest request,
        ExportResult result,
        CancellationToken ct)
    {
        // Nothing is saved when the result carries no content, since the file size is taken from
        // Content.Length.
        if (result.Content is null) return;

        var userId = _currentUserService.UserId;
        // Without an authenticated user id (Guid.Empty) the report still succeeds but no history
        // row is written.
        if (userId == Guid.Empty) return;

        // Enums are stored as their names; the filter description is always null here.
        var doc = GeneratedDocument.Create(
            organizationId: request.OrganizationId,
            userId: userId,
            reportType: request.ReportType.ToString(),
            format: request.Format.ToString(),
            fileName: result.FileName,
            contentType: result.ContentType,
            fileSizeBytes: result.Content.Length,
            recordCount: result.RecordCount,
            customTitle: request.CustomTitle,
            filterDescription: null,
            expirationDays: 30);

        _context.GeneratedDocuments.Add(doc);
        await _context.SaveChangesAsync(ct);

        // The id is copied onto the result only after SaveChangesAsync succeeds, so callers see it
        // only for a persisted record.
        result.DocumentId = doc.Id;
    }

    /// <summary>
    /// Draws the brand text, the title, the optional organization name and a UTC timestamp at fixed
    /// positions, and returns the y coordinate where body content should start.
    /// </summary>
    private float AddHeader(PdfGraphics graphics, string title, string? orgName)
    {
        graphics.DrawString("NorraTia", TitleFont, BlueBrush, new Syncfusion.Drawing.PointF(50, 30));

        // Report title
        graphics.DrawString(title, SectionFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(50, 60));

        if (!string.IsNullOrEmpty(orgName))
        {
            graphics.DrawString(orgName, BodyFont, PdfBrushes.DarkGray, new Syncfusion.Drawing.PointF(50, 85));
        }

        graphics.DrawString($"Generated: {DateTime.UtcNow:MMMM d, yyyy 'at' h:mm tt} UTC", SmallFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(50, 105));

        // The returned offset is fixed at 130 whether or not the organization line was drawn, so
        // the body always starts at the same height.
        return 130;
    }

    /// <summary>
    /// Draws each metric as a "Key: Value" line, 18 points apart, in the dictionary's enumeration
    /// order, and returns the next free y with a 10-point gap. Example: starting at 130 with three
    /// metrics gives 130 + 54 + 10 = 194.
    /// </summary>
    private float AddSummarySection(PdfGraphics graphics, float y, Dictionary<string, string> metrics)
    {
        foreach (var metric in metrics)
        {
            graphics.DrawString($"{metric.Key}: {metric.Value}", BodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(50, y));
            y += 18;
        }

        // The extra 10 points separate the summary from whatever is drawn next, such as the
        // inventory grid.
        return y + 10;
    }

    /// <summary>
    /// Draws a six-column item grid from y downward on the given page, letting it paginate onto new
    /// pages as needed.
    /// </summary>
    private void AddInventoryGrid(PdfPage page, float y, List<InventoryExportItem> items)
    {
        var grid = new PdfGrid();
        // The column count must match the six header and row cells filled below.
        grid.Columns.Add(6);

        var headerRow = grid.Headers.Add(1)[0];
        headerRow.Cells[0].Value = "Road Name";
        headerRow.Cells[1].Value = "Road Number";
        headerRow.Cells[2].Value = "Manufacturer";
        headerRow.Cells[3].Value = "Scale";
        headerRow.Cells[4].Value = "Type";
        headerRow.Cells[5].Value = "Value";

        foreach (var item in items)
        {
            var row = grid.Rows.Add();
            row.Cells[0].Value = item.RoadName;
            row.Cells[1].Value = item.RoadNumber;
            row.Cells[2].Value = item.Manufacturer;
            row.Cells[3].Value = item.Scale;
            row.Cells[4].Value = item.Type;
            row.Cells[5].Value = item.CurrentValue.ToString("C");
        }

        // Paginate with FitPage continues the grid on new pages when it runs past the first page's
        // bottom edge.
        var layoutFormat = new PdfLayoutFormat
        {
            Layout = PdfLayoutType.Paginate,
            Break = PdfLayoutBreakType.FitPage
        };

        // The grid starts at x 50, the same left margin used by the header and summary text.
        grid.Draw(page, new Syncfusion.Drawing.PointF(50, y), layoutFormat);
    }

    /// <summary>
    /// Stamps a centered "Page n of m" line near the bottom of every page; it reads the page count
    /// when it runs, so any page added later would have no footer.
    /// </summary>
    private void AddFooter(PdfDocument document)
    {
        // Pages.Count is read on each pass, but nothing adds pages inside the loop, so every
        // footer shows the same total.
        for (int i = 0; i < document.Pages.Count; i++)
        {
            var page = document.Pages[i];
            var graphics = page.Graphics;
            var clientSize = page.GetClientSize();

            // Page numbers are 1-based for display: index 0 prints as page 1.
            var footerText = $"Page {i + 1} of {document.Pages.Count} | collection-reports.example";
            // The text is measured so it can be centered on the page.
            var textSize = SmallFont.MeasureString(footerText);

            // Horizontal centering subtracts the text width from the client width and halves it: a
            // 515-point-wide page and 115-point text start at x 200; the line sits 30 points above
            // the bottom of the client area.
            graphics.DrawString(
                footerText,
                SmallFont,
                PdfBrushes.Gray,
                new Syncfusion.Drawing.PointF((clientSize.Width - textSize.Width) / 2, clientSize.Height - 30));
        }
    }

    #endregion
}
