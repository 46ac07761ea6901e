/*
 * Produces a locomotive utilization report for one layout over a time window by passing the
 * command's organization, layout and period straight to the operations report service. The handler
 * adds no checks of its own. Any exception the service throws is logged with the layout id and
 * turned into a result with Success false and a fixed message, so callers read Success rather than
 * catching exceptions.
 */
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate locomotive utilization report.
/// </summary>
public class GenerateLocomotiveUtilizationReportCommand : ICommand<GenerateLocomotiveUtilizationReportResult>
{
    /// <summary>
    /// Both ids and both period bounds are forwarded unchanged; nothing here checks that the layout
    /// belongs to the organization or that PeriodStart comes before PeriodEnd.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

/// <summary>
/// Result of locomotive utilization report generation.
/// </summary>
public class GenerateLocomotiveUtilizationReportResult
{
    /// <summary>
    /// On success Report is set and ErrorMessage is null; on failure ErrorMessage is set and Report
    /// stays null.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public LocomotiveUtilizationReport? Report { get; set; }
}

/// <summary>
/// Handler for generating locomotive utilization report.
/// </summary>
public class GenerateLocomotiveUtilizationReportCommandHandler
    : ICommandHandler<GenerateLocomotiveUtilizationReportCommand, GenerateLocomotiveUtilizationReportResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<GenerateLocomotiveUtilizationReportCommandHandler> _logger;

    public GenerateLocomotiveUtilizationReportCommandHandler(
        IOperationsReportService reportService,
        ILogger<GenerateLocomotiveUtilizationReportCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<GenerateLocomotiveUtilizationReportResult> HandleAsync(
        GenerateLocomotiveUtilizationReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var report = await _reportService.GenerateLocomotiveUtilizationReportAsync(
                command.OrganizationId,
                command.LayoutId,
                command.PeriodStart,
                command.PeriodEnd,
                cancellationToken);

            return new GenerateLocomotiveUtilizationReportResult
            {
                Success = true,
                Report = report
            };
        }
        catch (Exception ex)
        {
            // Exception details reach only the log, and the caller gets a generic message. Because
            // Exception is caught, a cancelled token also comes back as a failure result rather
            // than as a thrown cancellation.
            _logger.LogError(ex, "Error generating locomotive utilization report for layout {LayoutId}",
                command.LayoutId);
            return new GenerateLocomotiveUtilizationReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the locomotive utilization report"
            };
        }
    }
}
