using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Query to get a preview of what will be exported
/// </summary>
public class GetExportPreviewQuery : IQuery<Result<ExportPreviewDto>>
{
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// If set, filter by specific asset ID (single item)
    /// </summary>
    public Guid? AssetId { get; set; }

    /// <summary>
    /// Optional filter by scale
    /// </summary>
    public string? FilterByScale { get; set; }

    /// <summary>
    /// Optional filter by manufacturer
    /// </summary>
    public string? FilterByManufacturer { get; set; }

    /// <summary>
    /// Optional filter by service status
    /// </summary>
    public string? FilterByStatus { get; set; }
}

/// <summary>
/// Preview of export data
/// </summary>
public class ExportPreviewDto
{
    /// <summary>
    /// Total number of records that would be exported
    /// </summary>
    public int TotalRecords { get; set; }

    /// <summary>
    /// Number of records that match the filters
    /// </summary>
    public int FilteredRecords { get; set; }

    /// <summary>
    /// Count by scale
    /// </summary>
    public Dictionary<string, int> RecordsByScale { get; set; } = new();

    /// <summary>
    /// Count by status
    /// </summary>
    public Dictionary<string, int> RecordsByStatus { get; set; } = new();

    /// <summary>
    /// Estimated file size in bytes (rough calculation)
    /// </summary>
    public long EstimatedCsvSize { get; set; }

    /// <summary>
    /// Estimated JSON file size in bytes
    /// </summary>
    public long EstimatedJsonSize { get; set; }
}

/// <summary>
/// Handler for getting export preview
/// </summary>
public class GetExportPreviewQueryHandler : IQueryHandler<GetExportPreviewQuery, Result<ExportPreviewDto>>
{
    private readonly IRollingStockRepository _repository;
    private readonly ILogger<GetExportPreviewQueryHandler> _logger;

    public GetExportPreviewQueryHandler(
        IRollingStockRepository repository,
        ILogger<GetExportPreviewQueryHandler> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Any exception, including cancellation, is logged and returned as a Failure result instead of
    /// being thrown.
    /// </summary>
    public async Task<Result<ExportPreviewDto>> HandleAsync(GetExportPreviewQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var allItems = await _repository.GetAllWithDetailsAsync(request.OrganizationId, cancellationToken);
            // TotalRecords counts every item in the organization before any filter is applied.
            var totalRecords = allItems.Count();

            // Filters combine with AND, and a filter that is null or empty is skipped.
            var filteredItems = allItems.AsQueryable();

            // If specific asset ID is provided, filter to that single item
            if (request.AssetId.HasValue)
            {
                // The other filters still apply on top of the asset ID, so FilteredRecords is 0 or
                // 1 when an asset is given.
                filteredItems = filteredItems.Where(rs => rs.Id == request.AssetId.Value);
            }

            // Apply filters
            if (!string.IsNullOrEmpty(request.FilterByScale))
            {
                filteredItems = filteredItems.Where(rs => rs.Scale == request.FilterByScale);
            }

            if (!string.IsNullOrEmpty(request.FilterByManufacturer))
            {
                // This is a substring match, so items with no manufacturer are always excluded.
                filteredItems = filteredItems.Where(rs => rs.Manufacturer != null && rs.Manufacturer.Contains(request.FilterByManufacturer));
            }

            if (!string.IsNullOrEmpty(request.FilterByStatus))
            {
                filteredItems = filteredItems.Where(rs => rs.ServiceStatus == request.FilterByStatus);
            }

            var filteredRecords = filteredItems.Count();

            // Get counts by scale and status
            var recordsByScale = await _repository.GetCountByScaleAsync(request.OrganizationId, cancellationToken);
            // Both breakdowns come from the repository for the whole organization and ignore the
            // filters above, so their totals can differ from FilteredRecords.
            var recordsByStatus = await _repository.GetCountByStatusAsync(request.OrganizationId, cancellationToken);

            // Estimate file sizes (rough calculation: ~250 bytes per record in CSV, ~800 bytes in JSON)
            var estimatedCsvSize = filteredRecords * 250;
            // For example, 1,000 filtered records give 250,000 bytes for CSV and 800,000 for JSON;
            // the product is computed as int before being stored as long.
            var estimatedJsonSize = filteredRecords * 800;

            var preview = new ExportPreviewDto
            {
                TotalRecords = totalRecords,
                FilteredRecords = filteredRecords,
                RecordsByScale = recordsByScale,
                RecordsByStatus = recordsByStatus,
                EstimatedCsvSize = estimatedCsvSize,
                EstimatedJsonSize = estimatedJsonSize
            };

            return Result<ExportPreviewDto>.Success(preview);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting export preview");
            return Result<ExportPreviewDto>.Failure($"Error getting preview: {ex.Message}");
        }
    }
}
