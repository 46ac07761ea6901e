/*
 * Runs the daily loan reminder and overdue notice pass through the notification service and
 * reports its counts. Any exception is logged and returned as a result with Success set to false
 * and the exception message, so callers get a result instead of an exception.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Services;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Loans;

/// <summary>
/// Command to process daily loan reminders and overdue notices
/// </summary>
public class ProcessLoanRemindersCommand : ICommand<ProcessLoanRemindersResult>
{
}

/// <summary>
/// Result of processing loan reminders
/// </summary>
public class ProcessLoanRemindersResult
{
    public bool Success { get; set; }
    public int TotalReminders { get; set; }
    public int DueReminders { get; set; }
    public int OverdueNotices { get; set; }
    /// <summary>
    /// Errors is copied from the service's metrics and does not clear Success, which is only
    /// cleared when the whole call throws.
    /// </summary>
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for processing loan reminders
/// </summary>
public class ProcessLoanRemindersCommandHandler : ICommandHandler<ProcessLoanRemindersCommand, ProcessLoanRemindersResult>
{
    private readonly ILoanNotificationService _notificationService;
    private readonly ILogger<ProcessLoanRemindersCommandHandler> _logger;

    public ProcessLoanRemindersCommandHandler(
        ILoanNotificationService notificationService,
        ILogger<ProcessLoanRemindersCommandHandler> logger)
    {
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<ProcessLoanRemindersResult> HandleAsync(ProcessLoanRemindersCommand command, CancellationToken cancellationToken = default)
    {
        var result = new ProcessLoanRemindersResult { Success = true };

        try
        {
            _logger.LogInformation("Starting loan reminders processing");

            // All the reminder work happens inside this one call. This handler only copies and
            // logs the counts it returns.
            var metrics = await _notificationService.ProcessDailyRemindersAsync(cancellationToken);

            result.TotalReminders = metrics.TotalReminders;
            result.DueReminders = metrics.DueReminders;
            result.OverdueNotices = metrics.OverdueNotices;
            result.Errors = metrics.Errors;

            _logger.LogInformation("Loan reminders processed successfully: {Total} total, {Due} due, {Overdue} overdue, {Errors} errors", 
                metrics.TotalReminders, metrics.DueReminders, metrics.OverdueNotices, metrics.Errors);

            return result;
        }
        catch (Exception ex)
        {
            // If the service throws, the counts stay at zero and only ErrorMessage and Success
            // describe the failure.
            _logger.LogError(ex, "Error processing loan reminders");
            
            result.Success = false;
            result.ErrorMessage = ex.Message;
            
            return result;
        }
    }
}
