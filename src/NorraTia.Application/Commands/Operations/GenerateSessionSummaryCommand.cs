/*
 * Produces a session summary report for one layout and period by forwarding organization, layout
 * and dates unchanged to the operations report service. Nothing is validated here. A thrown
 * exception is logged with the layout id and turned into a failure result with a fixed message, so
 * a caller tests Success rather than catching.
 */
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate session summary report.
/// </summary>
public class GenerateSessionSummaryCommand : ICommand<GenerateSessionSummaryResult>
{
    /// <summary>
    /// Passed through as given; whether the period is ordered or the layout belongs to the
    /// organization is not checked in this handler.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

/// <summary>
/// Result of session summary generation.
/// </summary>
public class GenerateSessionSummaryResult
{
    /// <summary>
    /// Report is set only when Success is true, and ErrorMessage only when it is false.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public SessionSummaryReport? Report { get; set; }
}

/// <summary>
/// Handler for generating session summary report.
/// </summary>
public class GenerateSessionSummaryCommandHandler
    : ICommandHandler<GenerateSessionSummaryCommand, GenerateSessionSummaryResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<GenerateSessionSummaryCommandHandler> _logger;

    public GenerateSessionSummaryCommandHandler(
        IOperationsReportService reportService,
        ILogger<GenerateSessionSummaryCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<GenerateSessionSummaryResult> HandleAsync(
        GenerateSessionSummaryCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var report = await _reportService.GenerateSessionSummaryAsync(
                command.OrganizationId,
                command.LayoutId,
                command.PeriodStart,
                command.PeriodEnd,
                cancellationToken);

            return new GenerateSessionSummaryResult
            {
                Success = true,
                Report = report
            };
        }
        catch (Exception ex)
        {
            // Cancellation is caught along with every other exception, so it also yields this
            // failure result; details stay in the log.
            _logger.LogError(ex, "Error generating session summary for layout {LayoutId}",
                command.LayoutId);
            return new GenerateSessionSummaryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the session summary report"
            };
        }
    }
}
