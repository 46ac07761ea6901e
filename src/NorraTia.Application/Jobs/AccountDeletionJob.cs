/*
 * Wraps one ProcessAccountDeletionsCommand, sent through the dispatcher, in logging, a tracing
 * activity and metrics. Each call to ExecuteAsync adds the processed and failed counts from a
 * successful result, or adds one error when the result reports failure. The constructor creates
 * every instrument once, so all runs add to the same counters and duration histogram. Cancellation
 * by the caller's token and unexpected exceptions are timed, logged and rethrown to the caller.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Account;
using NorraTia.Application.Common;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Processes expired account deletion grace periods.
/// Cascade deletes all user data.
/// Runs daily at 03:00 UTC.
/// </summary>
public class AccountDeletionJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<AccountDeletionJob> _logger;
    /// <summary>
    /// Grows by the count each successful result reports, not by one per run, so a run that deletes
    /// 4 accounts adds 4.
    /// </summary>
    private readonly Counter<int> _accountsProcessed;
    private readonly Counter<int> _accountsFailed;
    /// <summary>
    /// Gains one for a result whose Success is false or for an unexpected exception, so a single
    /// run adds at most one.
    /// </summary>
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "account-deletion";
    public string? CronExpression => "0 3 * * *"; // Daily at 03:00 UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string? Description => "Process expired account deletion grace periods — cascade deletes all user data";

    public AccountDeletionJob(
        IDispatcher dispatcher,
        IMeterFactory meterFactory,
        ILogger<AccountDeletionJob> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        // This meter name is shared with AuctionProcessorJob, so the instrument names carry an
        // account_deletion prefix to keep them apart.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _accountsProcessed = meter.CreateCounter<int>("account_deletion.accounts.processed", unit: "accounts", description: "Accounts successfully deleted");
        _accountsFailed = meter.CreateCounter<int>("account_deletion.accounts.failed", unit: "accounts", description: "Account deletions that failed");
        _errors = meter.CreateCounter<int>("account_deletion.errors", unit: "errors", description: "Account deletion job errors");
        _executionDuration = meter.CreateHistogram<double>("account_deletion.duration", unit: "ms", description: "Account deletion job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child on the ambient activity's source. With no current activity, or no
        // listener on that source, this is null and every later SetStatus call is skipped.
        using var activity = Activity.Current?.Source.StartActivity("AccountDeletion", ActivityKind.Internal);
        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Account deletion job started");

        try
        {
            var cmd = new ProcessAccountDeletionsCommand();
            var result = await _dispatcher.SendAsync(cmd, cancellationToken);

            if (result.Success)
            {
                // Adding zero is harmless, so this needs no guard; the failed counter below is
                // only touched when it is positive.
                _accountsProcessed.Add(result.AccountsProcessed);
                if (result.AccountsFailed > 0)
                    _accountsFailed.Add(result.AccountsFailed);

                _logger.LogInformation(
                    "Account deletion job completed: {Processed} accounts deleted, {Failed} failed in {Duration}ms",
                    result.AccountsProcessed,
                    result.AccountsFailed,
                    stopwatch.Elapsed.TotalMilliseconds);

                // Errors can be non-empty even on success, and each entry gets its own warning
                // after the summary line. On failure the same list is joined with "; " into one
                // message, so ["a","b"] becomes "a; b".
                if (result.Errors.Count > 0)
                {
                    foreach (var error in result.Errors)
                    {
                        _logger.LogWarning("Account deletion error: {Error}", error);
                    }
                }
            }
            else
            {
                _errors.Add(1);
                _logger.LogError("Account deletion job failed: {Errors}", string.Join("; ", result.Errors));
            }

            // Reached for both a successful and a failed result, so the histogram includes runs
            // whose result reported failure.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter matches only cancellation from this job's token, which records duration
            // but adds no error. An OperationCanceledException from another token falls to the
            // general catch below and counts as an error.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Account deletion job cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _errors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            // Sets the activity to Error with the exception message before rethrowing, so the
            // trace shows the failure even though the caller also receives the exception.
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in account deletion job");
            throw;
        }
    }
}
