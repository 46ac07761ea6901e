/*
 * Generates an industry service report for one layout and period through IOperationsReportService.
 * It reports the outcome as a success flag plus either the report or an error message. The handler
 * forwards organization, layout and period to the service's industry service generator without
 * checks of its own. Any exception, cancellation included, is logged with the layout id, and the
 * caller receives a fixed message instead of the exception text.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate an industry service report for a layout session
/// </summary>
public class GenerateIndustryServiceReportCommand : ICommand<GenerateIndustryServiceReportResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>
    /// PeriodStart and PeriodEnd are not compared here, so an inverted range reaches the service as
    /// is.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

/// <summary>
/// Result of generating an industry service report
/// </summary>
public class GenerateIndustryServiceReportResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set only on success; failure results leave it null.
    /// </summary>
    public IndustryServiceReport? Report { get; set; }
}

/// <summary>
/// Handler for GenerateIndustryServiceReportCommand
/// </summary>
public class GenerateIndustryServiceReportCommandHandler : ICommandHandler<GenerateIndustryServiceReportCommand, GenerateIndustryServiceReportResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<GenerateIndustryServiceReportCommandHandler> _logger;

    public GenerateIndustryServiceReportCommandHandler(
        IOperationsReportService reportService,
        ILogger<GenerateIndustryServiceReportCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<GenerateIndustryServiceReportResult> HandleAsync(
        GenerateIndustryServiceReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var report = await _reportService.GenerateIndustryServiceReportAsync(
                command.OrganizationId,
                command.LayoutId,
                command.PeriodStart,
                command.PeriodEnd,
                cancellationToken);

            // Success is true whenever the service call returns without throwing, whatever the
            // report contains.
            return new GenerateIndustryServiceReportResult
            {
                Success = true,
                Report = report
            };
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the result carries the fixed message
            // below.
            _logger.LogError(ex, "Error generating industry service report for layout {LayoutId}", command.LayoutId);
            return new GenerateIndustryServiceReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the industry service report"
            };
        }
    }
}
