/*
 * Runs the daily loan reminders by resolving the loan notification service from a new dependency
 * injection scope and delegating all the work to it. The job logs the start, success and failure,
 * and rethrows errors to its caller.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that processes daily loan reminder notifications.
/// </summary>
public class ProcessLoanRemindersJob : IProcessLoanRemindersJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ProcessLoanRemindersJob> _logger;

    public ProcessLoanRemindersJob(
        IServiceProvider serviceProvider,
        ILogger<ProcessLoanRemindersJob> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Execute the loan reminders job
    /// </summary>
    public async Task Execute(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting loan reminders job at {Time}", DateTime.UtcNow);

        // A new scope per run means scoped services resolved for the notification service live
        // only for this execution and are disposed when it ends. The service is resolved before
        // the try, so a resolution failure propagates without the error log below.
        using var scope = _serviceProvider.CreateScope();
        var notificationService = scope.ServiceProvider.GetRequiredService<ILoanNotificationService>();

        try
        {
            await notificationService.ProcessDailyRemindersAsync(cancellationToken);
            _logger.LogInformation("Loan reminders job completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing loan reminders");
            throw;
        }
    }
}
