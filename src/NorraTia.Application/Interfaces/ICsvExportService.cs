using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Export;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for exporting data to CSV format
/// </summary>
public interface ICsvExportService
{
    /// <summary>
    /// Export inventory items to CSV
    /// </summary>
    Task<Result<byte[]>> ExportInventoryToCsvAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Export photo metadata to CSV
    /// </summary>
    Task<Result<byte[]>> ExportPhotoMetadataToCsvAsync(
        Guid organizationId,
        Guid? inventoryItemId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queue a large inventory export job
    /// </summary>
    Task<Result<Guid>> QueueLargeInventoryExportAsync(
        Guid organizationId,
        string userEmail,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queue a large photo metadata export job
    /// </summary>
    Task<Result<Guid>> QueueLargePhotoExportAsync(
        Guid organizationId,
        string userEmail,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get export job status
    /// </summary>
    Task<Result<ExportJobStatus>> GetExportJobStatusAsync(
        Guid jobId,
        CancellationToken cancellationToken = default);
}
