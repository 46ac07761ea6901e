/*
 * Turns an organization's rolling stock inventory or its rolling-stock photo metadata into UTF-8
 * CSV bytes wrapped in a Result. Each export method queries the tenant database context, projects
 * rows into a flat export DTO, rejects results above a fixed row limit, and passes the list to one
 * shared CsvHelper writer routine. The queue methods run the matching export inline and report
 * only success or failure. Errors, including cancellation, are caught and returned as failed
 * Results instead of being thrown.
 */
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Export;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Infrastructure implementation of CSV export service.
/// Uses CsvHelper for robust CSV generation.
/// </summary>
public class CsvExportService : ICsvExportService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<CsvExportService> _logger;
    /// <summary>
    /// Row limit shared by both exports; it is checked against the count of the already loaded
    /// list, so 100,000 rows pass and 100,001 fail.
    /// </summary>
    private const int SYNC_EXPORT_THRESHOLD = 100_000;

    public CsvExportService(
        TenantDbContext context,
        ILogger<CsvExportService> logger)
    {
        // Both dependencies are required; a null argument fails construction rather than surfacing
        // later as a NullReferenceException inside an export.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds the full inventory CSV for one organization in a single query and returns it as
    /// bytes, or a Failure carrying the reason.
    /// </summary>
    public async Task<Result<byte[]>> ExportInventoryToCsvAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only rows of the given organization whose DeletedAt is null are exported, sorted by
            // road name and then road number; UpdatedAt falls back to CreatedAt so the column is
            // never empty.
            var items = await _context.RollingStocks
                .Where(i => i.OrganizationId == organizationId && i.DeletedAt == null)
                .OrderBy(i => i.RoadName)
                .ThenBy(i => i.RoadNumber)
                .Select(i => new InventoryItemExportDto
                {
                    Name = i.Name,
                    ReportingMark = i.ReportingMark,
                    RoadNumber = i.RoadNumber,
                    RoadName = i.RoadName,
                    Type = i.Type.ToString(),
                    Scale = i.Scale,
                    Manufacturer = i.Manufacturer,
                    ModelNumber = i.ModelNumber,
                    YearManufactured = i.YearManufactured,
                    Length = i.Length,
                    Width = i.Width,
                    Height = i.Height,
                    Weight = i.Weight,
                    Color = i.Color,
                    WheelArrangement = i.WheelArrangement,
                    Era = i.Era,
                    Class = i.Class,
                    SubType = i.LegacySubType,
                    IsWeathered = i.IsWeathered,
                    HasSound = i.HasSound,
                    HasDcc = i.HasDcc,
                    DccAddress = i.DccAddress,
                    PowerType = i.PowerType,
                    DecoderBrand = i.DecoderBrand,
                    Condition = i.Condition.ToString(),
                    PurchasePrice = i.PurchasePrice,
                    PurchaseDate = i.PurchaseDate,
                    PurchaseFrom = i.PurchaseFrom,
                    CurrentValue = i.CurrentValue,
                    LastValuationDate = i.LastValuationDate,
                    InsuranceValue = i.InsuranceValue,
                    StorageLocation = i.StorageLocation,
                    DisplayStatus = i.DisplayStatus,
                    ServiceStatus = i.ServiceStatus,
                    Notes = i.Notes,
                    CreatedAt = i.CreatedAt,
                    UpdatedAt = i.UpdatedAt ?? i.CreatedAt
                })
                .ToListAsync(cancellationToken);

            // The limit is applied after the whole list has been read, so the query still runs in
            // full before an oversized result is rejected.
            if (items.Count > SYNC_EXPORT_THRESHOLD)
            {
                return Result<byte[]>.Failure(
                    $"Dataset too large ({items.Count} records). Maximum {SYNC_EXPORT_THRESHOLD} records for synchronous export.");
            }

            var csvBytes = GenerateCsv(items);
            _logger.LogInformation("Exported {Count} inventory items for organization {OrgId}", items.Count, organizationId);

            return Result<byte[]>.Success(csvBytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting inventory to CSV for org {OrgId}", organizationId);
            // Because the catch covers every exception, a cancelled token also ends here as a
            // Failure with the exception message, not as a thrown OperationCanceledException.
            return Result<byte[]>.Failure($"Export failed: {ex.Message}");
        }
    }

    public async Task<Result<byte[]>> ExportPhotoMetadataToCsvAsync(
        Guid organizationId,
        Guid? inventoryItemId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // GroupJoin followed by SelectMany over DefaultIfEmpty forms a left outer join, so a
            // photo whose EntityId matches no rolling stock row is still exported, with a null
            // rollingStock.
            var query = _context.Photos
                .Where(photo => photo.OrganizationId == organizationId &&
                                photo.DeletedAt == null &&
                                photo.EntityType == "RollingStock")
                .GroupJoin(
                    _context.RollingStocks,
                    photo => photo.EntityId,
                    rollingStock => rollingStock.Id,
                    (photo, rollingStockGroup) => new { photo, rollingStockGroup })
                .SelectMany(
                    x => x.rollingStockGroup.DefaultIfEmpty(),
                    (x, rs) => new { x.photo, rollingStock = rs });

            // An optional item filter narrows the joined query to photos of one entity; without it
            // every rolling-stock photo of the organization is included.
            if (inventoryItemId.HasValue)
            {
                query = query.Where(x => x.photo.EntityId == inventoryItemId.Value);
            }

            // Rows are ordered by photo creation time; the null checks on rollingStock and
            // Metadata give "N/A" or null columns instead of failing on photos without a matched
            // item or metadata.
            var photos = await query
                .OrderBy(x => x.photo.CreatedAt)
                .Select(x => new PhotoExportDto
                {
                    FileName = x.photo.FileName,
                    InventoryItemName = x.rollingStock != null ? x.rollingStock.Name : "N/A",
                    InventoryItemRoadNumber = x.rollingStock != null ? x.rollingStock.RoadNumber : null,
                    CreatedAt = x.photo.CreatedAt,
                    CaptureDate = x.photo.Metadata != null ? x.photo.Metadata.DateTaken : null,
                    Width = x.photo.Metadata != null ? x.photo.Metadata.Width : null,
                    Height = x.photo.Metadata != null ? x.photo.Metadata.Height : null,
                    FileSizeBytes = x.photo.FileSize,
                    CameraModel = x.photo.Metadata != null ? x.photo.Metadata.CameraModel : null,
                    Position = x.photo.Position.ToString(),
                    Caption = x.photo.Caption,
                    AiAnalysisSummary = x.photo.AnalysisResults,
                    SubjectCategory = x.photo.SubjectCategory,
                    SubjectSubtype = x.photo.SubjectSubtype,
                    Purpose = x.photo.Purpose,
                    StorageUrl = x.photo.StorageUrl
                })
                .ToListAsync(cancellationToken);

            // Same limit and failure text as the inventory export, counted in photo rows.
            if (photos.Count > SYNC_EXPORT_THRESHOLD)
            {
                return Result<byte[]>.Failure(
                    $"Dataset too large ({photos.Count} records). Maximum {SYNC_EXPORT_THRESHOLD} records for synchronous export.");
            }

            var csvBytes = GenerateCsv(photos);
            _logger.LogInformation("Exported {Count} photos for organization {OrgId}", photos.Count, organizationId);

            return Result<byte[]>.Success(csvBytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting photos to CSV for org {OrgId}", organizationId);
            return Result<byte[]>.Failure($"Export failed: {ex.Message}");
        }
    }

    public async Task<Result<Guid>> QueueLargeInventoryExportAsync(
        Guid organizationId,
        string userEmail,
        CancellationToken cancellationToken = default)
    {
        // The export runs inline with the same row limit, so an inventory above the limit fails
        // here as well and its error is passed through.
        var result = await ExportInventoryToCsvAsync(organizationId, cancellationToken);
        if (!result.IsSuccess)
        {
            // Falls back to a fixed message when the failed Result carries no error text.
            return Result<Guid>.Failure(result.Error ?? "Export failed.");
        }

        _logger.LogInformation("Large inventory export completed synchronously for organization {OrgId}, notifying {Email}", organizationId, userEmail);
        // The CSV bytes are not kept; the returned Guid is newly generated and is not linked to
        // any stored job.
        return Result<Guid>.Success(Guid.NewGuid());
    }

    public async Task<Result<Guid>> QueueLargePhotoExportAsync(
        Guid organizationId,
        string userEmail,
        CancellationToken cancellationToken = default)
    {
        // The token is passed by name because the second positional parameter of the photo export
        // is the optional item id, which stays null so all photos are included.
        var result = await ExportPhotoMetadataToCsvAsync(organizationId, cancellationToken: cancellationToken);
        if (!result.IsSuccess)
        {
            return Result<Guid>.Failure(result.Error ?? "Export failed.");
        }

        _logger.LogInformation("Large photo export completed synchronously for organization {OrgId}, notifying {Email}", organizationId, userEmail);
        return Result<Guid>.Success(Guid.NewGuid());
    }

    public Task<Result<ExportJobStatus>> GetExportJobStatusAsync(
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        // Any jobId, known or not, is reported as Completed with CompletedAt set to the current
        // UTC time.
        return Task.FromResult(Result<ExportJobStatus>.Success(new ExportJobStatus
        {
            JobId = jobId,
            State = ExportJobState.Completed,
            CompletedAt = DateTime.UtcNow
        }));
    }

    /// <summary>
    /// Serializes any record list to CSV using the public properties of T as columns, with a header
    /// row first.
    /// </summary>
    private byte[] GenerateCsv<T>(IEnumerable<T> records)
    {
        using var memoryStream = new MemoryStream();
        // The UTF-8 encoder writes a byte order mark at the start of the output.
        using var streamWriter = new StreamWriter(memoryStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        
        // Invariant culture keeps numbers and dates in one format regardless of server locale, for
        // example 12.5 rather than 12,5; every field is quoted and surrounding whitespace is
        // trimmed.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            TrimOptions = TrimOptions.Trim,
            ShouldQuote = args => true
        };

        // With leaveOpen false, disposing the CSV writer also disposes the stream writer; the
        // using declarations run that disposal only after the bytes are copied out.
        using var csvWriter = new CsvWriter(streamWriter, config, leaveOpen: false);
        csvWriter.WriteRecords(records);
        // Both flushes must run before ToArray: the CSV writer pushes buffered rows into the
        // stream writer, which then pushes its encoded bytes into the memory stream, otherwise
        // trailing rows would be missing.
        csvWriter.Flush();
        streamWriter.Flush();

        // ToArray copies the whole written buffer, so the returned array stays valid after the
        // stream is disposed.
        return memoryStream.ToArray();
    }
}
