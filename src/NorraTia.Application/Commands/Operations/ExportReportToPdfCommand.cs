/*
 * Turns one of five operations reports into a downloadable PDF. The handler picks a generator on
 * IOperationsReportService by matching ReportType exactly and passes it the organization, layout
 * and period unchanged. It hands the resulting BaseOperationsReport to the same service's PDF
 * exporter and wraps the bytes with a UTC-timestamped file name. An unrecognised report type comes
 * back as a failure carrying the exception message; other exceptions are logged and reported with
 * a generic message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to export an operations report to PDF
/// </summary>
public class ExportReportToPdfCommand : ICommand<ExportReportToPdfResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>
    /// PeriodStart and PeriodEnd go to the report service as given; this handler neither checks
    /// their order nor converts their DateTimeKind.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// Report type: SessionSummary, CarMovement, IndustryService, LocomotiveUtilization, RevenueTonMiles
    /// </summary>
    public string ReportType { get; set; } = string.Empty;
}

/// <summary>
/// Result of exporting a report to PDF
/// </summary>
public class ExportReportToPdfResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Left empty on every failure path, since those results never set Content.
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = "application/pdf";
}

/// <summary>
/// Handler for ExportReportToPdfCommand
/// </summary>
public class ExportReportToPdfCommandHandler : ICommandHandler<ExportReportToPdfCommand, ExportReportToPdfResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<ExportReportToPdfCommandHandler> _logger;

    public ExportReportToPdfCommandHandler(
        IOperationsReportService reportService,
        ILogger<ExportReportToPdfCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<ExportReportToPdfResult> HandleAsync(
        ExportReportToPdfCommand command,
        CancellationToken cancellationToken = default)
    {
        // Matching in the switch is ordinal and case-sensitive, so "carmovement" or a trailing
        // space falls to the discard arm and throws ArgumentException. Each arm's specific report
        // is assigned to the shared BaseOperationsReport variable used by the export step.
        try
        {
            // 1. Generate the appropriate report based on type
            BaseOperationsReport report = command.ReportType switch
            {
                "SessionSummary" => await _reportService.GenerateSessionSummaryAsync(
                    command.OrganizationId, command.LayoutId,
                    command.PeriodStart, command.PeriodEnd, cancellationToken),

                "CarMovement" => await _reportService.GenerateCarMovementReportAsync(
                    command.OrganizationId, command.LayoutId,
                    command.PeriodStart, command.PeriodEnd, cancellationToken),

                "IndustryService" => await _reportService.GenerateIndustryServiceReportAsync(
                    command.OrganizationId, command.LayoutId,
                    command.PeriodStart, command.PeriodEnd, cancellationToken),

                "LocomotiveUtilization" => await _reportService.GenerateLocomotiveUtilizationReportAsync(
                    command.OrganizationId, command.LayoutId,
                    command.PeriodStart, command.PeriodEnd, cancellationToken),

                "RevenueTonMiles" => await _reportService.GenerateRevenueTonMilesReportAsync(
                    command.OrganizationId, command.LayoutId,
                    command.PeriodStart, command.PeriodEnd, cancellationToken),

                _ => throw new ArgumentException($"Unknown report type: {command.ReportType}")
            };

            // 2. Render the report as a PDF
            var pdfContent = await _reportService.ExportReportToPdfAsync(report, cancellationToken);

            // 3. Build a timestamped filename
            var fileName = $"{command.ReportType}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf";

            // The file name built above is ReportType, an underscore, the UTC date as yyyyMMdd,
            // another underscore and the time as HHmmss, so two exports of one type in the same
            // second share a name.
            _logger.LogInformation(
                "Exported {ReportType} PDF for layout {LayoutId} ({Bytes} bytes)",
                command.ReportType, command.LayoutId, pdfContent.Length);

            // 4. Return the result
            return new ExportReportToPdfResult
            {
                Success = true,
                FileName = fileName,
                Content = pdfContent,
                ContentType = "application/pdf"
            };
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException reaches this arm, whether from the unknown-type default or
            // from inside the report service, and its message is returned to the caller without
            // being logged.
            return new ExportReportToPdfResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            // All other exceptions, cancellation included, are logged with report type and layout,
            // and the caller sees only the generic message.
            _logger.LogError(ex,
                "Error exporting {ReportType} to PDF for layout {LayoutId}",
                command.ReportType, command.LayoutId);
            return new ExportReportToPdfResult
            {
                Success = false,
                ErrorMessage = "An error occurred while exporting the report to PDF"
            };
        }
    }
}
