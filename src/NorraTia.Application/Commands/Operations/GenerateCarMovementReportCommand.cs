/*
 * Produces a car movement report for one layout over a period by delegating entirely to
 * IOperationsReportService and wrapping the outcome with a success flag. Organization, layout and
 * period are forwarded unchanged, and this handler does no validation of its own. A successful
 * call returns the report object. Any exception is logged with the layout id and replaced by a
 * generic error message with a null Report.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Operations.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate a car movement report for a layout session
/// </summary>
public class GenerateCarMovementReportCommand : ICommand<GenerateCarMovementReportResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Passed as given; this handler does not check that PeriodStart precedes PeriodEnd.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

/// <summary>
/// Result of generating a car movement report
/// </summary>
public class GenerateCarMovementReportResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Null whenever Success is false.
    /// </summary>
    public CarMovementReport? Report { get; set; }
}

/// <summary>
/// Handler for GenerateCarMovementReportCommand
/// </summary>
public class GenerateCarMovementReportCommandHandler : ICommandHandler<GenerateCarMovementReportCommand, GenerateCarMovementReportResult>
{
    private readonly IOperationsReportService _reportService;
    private readonly ILogger<GenerateCarMovementReportCommandHandler> _logger;

    public GenerateCarMovementReportCommandHandler(
        IOperationsReportService reportService,
        ILogger<GenerateCarMovementReportCommandHandler> logger)
    {
        _reportService = reportService;
        _logger = logger;
    }

    public async Task<GenerateCarMovementReportResult> HandleAsync(
        GenerateCarMovementReportCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var report = await _reportService.GenerateCarMovementReportAsync(
                command.OrganizationId,
                command.LayoutId,
                command.PeriodStart,
                command.PeriodEnd,
                cancellationToken);

            // Success is true whenever the service call returns without throwing, whatever the
            // report contains.
            return new GenerateCarMovementReportResult
            {
                Success = true,
                Report = report
            };
        }
        catch (Exception ex)
        {
            // OperationCanceledException derives from Exception, so a cancelled request is also
            // logged as an error and reported as a failure.
            _logger.LogError(ex, "Error generating car movement report for layout {LayoutId}", command.LayoutId);
            return new GenerateCarMovementReportResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the car movement report"
            };
        }
    }
}
