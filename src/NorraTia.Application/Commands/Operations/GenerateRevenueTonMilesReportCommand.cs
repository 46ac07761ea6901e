/*
 * Produces a revenue ton-miles report for one layout and period by forwarding the command's
 * organization, layout and dates to the operations report service. The handler performs no
 * validation itself. Any exception is logged with the layout id and turned into a result with
 * Success false and a fixed message, so a caller checks Success instead of handling exceptions.
 */
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate revenue ton-miles report.
/// </summary>
public class GenerateRevenueTonMilesReportCommand : ICommand<GenerateRevenueTonMilesReportResult>
{
    /// <summary>
    /// These four values go to the report service exactly as given; no ownership check and no test
    /// of the period order happen in this handler.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

/// <summary>
/// Result of revenue ton-miles report generation.
/// </summary>
public class GenerateRevenueTonMilesReportResult
{
    /// <summary>
    /// A successful result carries the Report and a null ErrorMessage, and a failed one carries the
    /// message and a null Report.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public RevenueTonMilesReport? Report { get; set; }
}

/// <summary>
/// Handler for generating revenue ton-miles report.
/// </summary>
public class GenerateRevenueTonMilesReportCommandHandler
    : ICommandHandler<GenerateRevenueTonMilesReportCommand, GenerateRevenueTonMilesReportResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<GenerateRevenueTonMilesReportCommandHandler> _logger;

    public GenerateRevenueTonMilesReportCommandHandler(
        IOperationsReportService reportService,
        ILogger<GenerateRevenueTonMilesReportCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<GenerateRevenueTonMilesReportResult> HandleAsync(
        GenerateRevenueTonMilesReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var report = await _reportService.GenerateRevenueTonMilesReportAsync(
                command.OrganizationId,
                command.LayoutId,
                command.PeriodStart,
                command.PeriodEnd,
                cancellationToken);

            return new GenerateRevenueTonMilesReportResult
            {
                Success = true,
                Report = report
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also covers cancellation, so a cancelled request returns this
            // generic failure instead of throwing; the real cause is available only in the log.
            _logger.LogError(ex, "Error generating revenue ton-miles report for layout {LayoutId}",
                command.LayoutId);
            return new GenerateRevenueTonMilesReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the revenue ton-miles report"
            };
        }
    }
}
