/*
 * Records pipeline exceptions in the tenant database and turns non-domain failures into
 * deduplicated bug reports. PersistExceptionAsync opens its own context from the factory, saves an
 * ErrorLog row, and then passes the same context to the bug-report step. That step skips domain
 * exceptions and calls that lack a non-empty organization and user. It finds the newest
 * non-deleted report with the same exception-type-plus-request fingerprint, reopening it as a
 * regression if closed, counting another occurrence if open, or creating a new high-severity crash
 * report if none exists. Failures inside both try blocks are caught and logged as warnings instead
 * of reaching the caller.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Exceptions;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class ExceptionPersistenceService : IExceptionPersistenceService
{
    private readonly IDbContextFactory<TenantDbContext> _dbContextFactory;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ExceptionPersistenceService> _logger;

    public ExceptionPersistenceService(
        IDbContextFactory<TenantDbContext> dbContextFactory,
        ICurrentUserService currentUserService,
        ILogger<ExceptionPersistenceService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task PersistExceptionAsync(
        string correlationId,
        string requestName,
        Exception exception,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The context is created per call and disposed when the method ends; the cancellation
            // token is passed only to this creation, not to the later saves.
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Domain exceptions are logged at Warning level rather than Error, and the bug-report
            // step ignores them entirely.
            var isDomainException = exception is DomainException;

            // Step 1: Persist the ErrorLog entry
            var entry = new ErrorLog
            {
                Id = Guid.NewGuid(),
                Timestamp = DateTime.UtcNow,
                Level = isDomainException ? "Warning" : "Error",
                Source = $"Pipeline:{requestName}",
                Message = exception.Message,
                Exception = exception.GetType().FullName,
                StackTrace = exception.StackTrace,
                RequestPath = requestName,
                RequestMethod = "CQRS",
                StatusCode = 500,
                UserId = GetSafeUserId(),
                OrganizationId = GetSafeOrganizationId(),
                TraceId = correlationId,
                SpanId = System.Diagnostics.Activity.Current?.SpanId.ToString(),
                AdditionalData = BuildAdditionalData(exception, requestName)
            };

            dbContext.ErrorLogs.Add(entry);
            // The log row is committed before the bug-report step runs, so a failure there leaves
            // this entry in place; that step also has its own catch.
            await dbContext.SaveChangesAsync();

            // Step 2: Auto-create a BugReport record for higher-severity triage
            await TryAutoCreateOrUpdateBugReportAsync(dbContext, correlationId, requestName, exception);
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation and database failures, so persisting an exception
            // never throws a second exception back into the pipeline.
            _logger.LogWarning(ex,
                "Failed to persist exception for {RequestName} (CorrelationId={CorrelationId})",
                requestName, correlationId);
        }
    }

    /// <summary>
    /// Auto-creates or updates a BugReport when a 500-class pipeline exception occurs.
    /// Deduplicates by exception fingerprint (ExceptionType + RequestName) to avoid noise.
    /// </summary>
    private async Task TryAutoCreateOrUpdateBugReportAsync(
        TenantDbContext dbContext,
        string correlationId,
        string requestName,
        Exception exception)
    {
        try
        {
            // Only capture non-domain exceptions as bug reports (infrastructure failures)
            if (exception is DomainException)
                return;

            var orgId = GetSafeOrganizationId();
            var userId = GetSafeUserId();

            // Can't create a bug report without org/user context
            if (orgId == null || orgId == Guid.Empty || userId == null || userId == Guid.Empty)
                return;

            // The tenant is set on the context before BugReports is queried; the query below also
            // filters on the organization explicitly.
            dbContext.SetTenantId(orgId.Value);

            // Deduplicate: find the most recent bug report with the same fingerprint
            var fingerprint = $"{exception.GetType().FullName}:{requestName}";
            // For example, an InvalidOperationException in CreateOrderCommand gives the
            // fingerprint "System.InvalidOperationException:CreateOrderCommand". Ordering by
            // CreatedAt descending means only the newest matching report is acted on.
            var existingReport = await dbContext.BugReports
                .Where(b => b.OrganizationId == orgId.Value
                    && b.DeletedAt == null
                    && b.ExceptionFingerprint == fingerprint)
                .OrderByDescending(b => b.CreatedAt)
                .FirstOrDefaultAsync();

            if (existingReport != null)
            {
                // Status is compared as exact lowercase strings; any other value, including
                // differently cased ones, counts as still open and only gains an occurrence.
                var wasClosed = existingReport.Status is "resolved" or "closed" or "wont_fix";

                if (wasClosed)
                {
                    // REGRESSION DETECTION: Reopen the closed bug report with regression flag
                    existingReport.ReopenAsRegression(correlationId);
                    await dbContext.SaveChangesAsync();

                    _logger.LogWarning(
                        "REGRESSION: Reopened bug report {BugReportId} for {Fingerprint} (CorrelationId={CorrelationId}, RegressionCount={RegressionCount})",
                        existingReport.Id, fingerprint, correlationId, existingReport.RegressionCount);
                }
                else
                {
                    // Same exception type + endpoint already reported — just increment occurrence count
                    existingReport.RecordOccurrence(correlationId);
                    await dbContext.SaveChangesAsync();

                    _logger.LogDebug(
                        "Incremented occurrence count to {Count} for bug report {BugReportId} ({Fingerprint})",
                        existingReport.OccurrenceCount, existingReport.Id, fingerprint);
                }
                return;
            }

            // Create new bug report from the exception
            var title = $"[Auto] Unhandled exception in {requestName}";
            // The $$ raw literal keeps single braces literal and treats only double braces as
            // interpolation. The stack trace is capped at 2000 characters, and the inner-exception
            // section becomes an empty line when there is none.
            var description = $$"""
                ## Auto-Generated Bug Report

                An unhandled exception was caught by the pipeline exception handler.

                **Correlation ID:** `{{correlationId}}`
                **Handler:** `{{requestName}}`
                **Exception Type:** `{{exception.GetType().FullName}}`
                **Message:** {{exception.Message}}

                ### Stack Trace
                ```
                {{Truncate(exception.StackTrace, 2000)}}
                ```

                {{(exception.InnerException != null
                    ? $"### Inner Exception\n**Type:** `{exception.InnerException.GetType().FullName}`\n**Message:** {exception.InnerException.Message}"
                    : "")}}
                """;

            // Every auto-created report uses the same fixed category "crash" and severity "high",
            // whatever the exception.
            var bugReport = BugReport.Create(
                organizationId: orgId.Value,
                reportedByUserId: userId.Value,
                title: title,
                description: description,
                category: "crash",
                severity: "high");

            bugReport.SetExceptionFingerprint(fingerprint);
            // A new report records its first occurrence with the same call that the duplicate path
            // uses, so occurrence counting starts from this correlation id.
            bugReport.RecordOccurrence(correlationId);

            dbContext.BugReports.Add(bugReport);
            await dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Auto-created bug report {BugReportId} for {Fingerprint} (CorrelationId={CorrelationId})",
                bugReport.Id, fingerprint, correlationId);
        }
        catch (Exception ex)
        {
            // Never let bug report creation failure mask the original exception
            _logger.LogWarning(ex,
                "Failed to auto-create/update bug report for {RequestName}",
                requestName);
        }
    }

    /// <summary>
    /// Returns null both when the service returns Guid.Empty and when reading it throws, such as
    /// outside a user context, so callers only need a null check.
    /// </summary>
    private Guid? GetSafeUserId()
    {
        try
        {
            var userId = _currentUserService.UserId;
            return userId != Guid.Empty ? userId : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same rule as GetSafeUserId: an empty or unreadable organization becomes null
    /// instead of an exception.
    /// </summary>
    private Guid? GetSafeOrganizationId()
    {
        try
        {
            var orgId = _currentUserService.OrganizationId;
            return orgId != Guid.Empty ? orgId : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a JSON object holding the request name, exception type, inner message and fixed
    /// marker keys, and adds each Exception.Data entry as a string. Returns null if building or
    /// serializing fails, so the ErrorLog row is still saved without extra data.
    /// </summary>
    private static string? BuildAdditionalData(Exception exception, string requestName)
    {
        try
        {
            var data = new Dictionary<string, object?>
            {
                ["RequestName"] = requestName,
                ["ExceptionType"] = exception.GetType().FullName,
                ["InnerException"] = exception.InnerException?.Message,
                ["Source"] = "ExceptionHandlingBehavior",
                ["AutoBugReport"] = true
            };

            if (exception.Data.Count > 0)
            {
                foreach (var key in exception.Data.Keys)
                {
                    // Keys are prefixed with "ExData:" so they cannot overwrite the fixed keys
                    // above. Null values stay null, and keys that format to the same text
                    // overwrite each other.
                    data[$"ExData:{key}"] = exception.Data[key]?.ToString();
                }
            }

            return JsonSerializer.Serialize(data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null value stays null, which interpolates as empty text in the description.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (value == null) return null;
        // For example, a 2500-character trace keeps its first 2000 characters and gains a "...
        // (truncated)" line, while a trace of exactly 2000 characters is returned unchanged.
        return value.Length <= maxLength ? value : value[..maxLength] + "\n... (truncated)";
    }
}
