/*
 * Declares builders for collection reports, each returning its DTO asynchronously. The
 * maintenance, valuation and summary builders take only a cancellation token, the inventory report
 * takes optional start and end dates, and export returns the inventory report as bytes in the
 * requested ExportFormat.
 */
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Reports;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for building collection reports and exporting them.
/// </summary>
public interface IReportsService
{
    Task<InventoryReportDto> GetInventoryReportAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    Task<MaintenanceReportDto> GetMaintenanceReportAsync(CancellationToken cancellationToken = default);

    Task<ValuationReportDto> GetValuationReportAsync(CancellationToken cancellationToken = default);

    Task<CollectionSummaryDto> GetCollectionSummaryAsync(CancellationToken cancellationToken = default);

    Task<byte[]> ExportInventoryReportAsync(ExportFormat format, CancellationToken cancellationToken = default);
}
