using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Interface for DPP report generation and export services.
/// </summary>
public interface IDppReportService
{
    #region Report Generation

    /// <summary>
    /// Generates an on-demand report.
    /// </summary>
    /// <param name="organizationId">Organization generating the report</param>
    /// <param name="request">Report generation parameters</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Generated report</returns>
    Task<DppReport> GenerateReportAsync(Guid organizationId, GenerateReportRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Exports a report to PDF format.
    /// </summary>
    /// <param name="reportId">Report ID to export</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>PDF file bytes</returns>
    Task<byte[]> ExportToPdfAsync(Guid reportId, CancellationToken ct = default);
    
    /// <summary>
    /// Exports report data to CSV format.
    /// </summary>
    /// <param name="reportId">Report ID to export</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>CSV file bytes</returns>
    Task<byte[]> ExportToCsvAsync(Guid reportId, CancellationToken ct = default);
    
    /// <summary>
    /// Gets list of generated reports for an organization with pagination.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Items per page</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of reports</returns>
    Task<List<DppReport>> GetReportsAsync(Guid organizationId, int page = 1, int pageSize = 20, CancellationToken ct = default);
    
    /// <summary>
    /// Gets a specific report by ID.
    /// </summary>
    /// <param name="reportId">Report ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Report details</returns>
    Task<DppReport> GetReportAsync(Guid reportId, CancellationToken ct = default);
    
    /// <summary>
    /// Deletes a report.
    /// </summary>
    /// <param name="reportId">Report ID to delete</param>
    /// <param name="ct">Cancellation token</param>
    Task DeleteReportAsync(Guid reportId, CancellationToken ct = default);

    #endregion

    #region Scheduled Reporting

    /// <summary>
    /// Schedules automated report generation.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="request">Schedule configuration</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Scheduled report configuration</returns>
    Task<DppScheduledReport> ScheduleReportAsync(Guid organizationId, ScheduleReportRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Gets all scheduled reports for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of scheduled reports</returns>
    Task<List<DppScheduledReport>> GetScheduledReportsAsync(Guid organizationId, CancellationToken ct = default);
    
    /// <summary>
    /// Updates an existing schedule configuration.
    /// </summary>
    /// <param name="scheduledReportId">Scheduled report ID</param>
    /// <param name="request">Updated configuration</param>
    /// <param name="ct">Cancellation token</param>
    Task UpdateScheduledReportAsync(Guid scheduledReportId, ScheduleReportRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Deletes a scheduled report configuration.
    /// </summary>
    /// <param name="scheduledReportId">Scheduled report ID</param>
    /// <param name="ct">Cancellation token</param>
    Task DeleteScheduledReportAsync(Guid scheduledReportId, CancellationToken ct = default);
    
    /// <summary>
    /// Processes scheduled reports that are due for generation.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    Task ProcessScheduledReportsAsync(CancellationToken ct = default);

    #endregion
}
