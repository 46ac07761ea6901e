using NorraTia.Application.DTOs.Operations.Reports;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for generating Operations Pro-style session reports
/// </summary>
public interface IOperationsReportService
{
    /// <summary>
    /// Generate a session summary report with key metrics
    /// </summary>
    Task<SessionSummaryReport> GenerateSessionSummaryAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);

    /// <summary>
    /// Generate a car movement report showing all cars moved in a period
    /// </summary>
    Task<CarMovementReport> GenerateCarMovementReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);

    /// <summary>
    /// Generate an industry service report showing industry-specific activity
    /// </summary>
    Task<IndustryServiceReport> GenerateIndustryServiceReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);

    /// <summary>
    /// Generate a locomotive utilization report showing engine usage and availability
    /// </summary>
    Task<LocomotiveUtilizationReport> GenerateLocomotiveUtilizationReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);

    /// <summary>
    /// Generate a Revenue Ton Miles report showing financial metrics
    /// </summary>
    Task<RevenueTonMilesReport> GenerateRevenueTonMilesReportAsync(
        Guid organizationId,
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);

    /// <summary>
    /// Export any report to PDF format
    /// </summary>
    Task<byte[]> ExportReportToPdfAsync<T>(T report, CancellationToken ct = default)
        where T : BaseOperationsReport;
}
