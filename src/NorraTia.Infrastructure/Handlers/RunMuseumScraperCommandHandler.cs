/*
 * Runs one museum scraping pass as a tracked pipeline run. A DataPipelineRun row is added and
 * saved before the try block, so every later path updates that same tracked entity. Active,
 * scrapable audit records are then loaded in priority order, turned into museums and handed to
 * MuseumBatchScraper, whose per-museum callback upserts each scraped piece through the prototype
 * resolver and, when a job name is given, writes a progress line. Afterwards the run is completed
 * with batch counts and a JSON summary, or marked failed on any exception.
 * SendFailureNotificationAsync alerts SuperAdmin users on failure or when the run's ShouldAlert is
 * true.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.DataPipeline;
using NorraTia.Application.DataPipeline.Scrapers;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Handlers;

/// <summary>
/// Handles running the museum scraper pipeline
/// </summary>
public class RunMuseumScraperCommandHandler :
    SharedKernel.ICommandHandler<RunMuseumScraperCommand, RunMuseumScraperResult>
{
    private readonly MuseumBatchScraper _batchScraper;
    private readonly TenantDbContext _dbContext;
    private readonly INotificationService _notificationService;
    private readonly NorraTia.Application.Interfaces.IPrototypeIdentityResolver _resolver;
    private readonly NorraTia.Application.Jobs.IJobProgressStore _progressStore;
    private readonly ILogger<RunMuseumScraperCommandHandler> _logger;

    public RunMuseumScraperCommandHandler(
        MuseumBatchScraper batchScraper,
        TenantDbContext dbContext,
        INotificationService notificationService,
        NorraTia.Application.Interfaces.IPrototypeIdentityResolver resolver,
        NorraTia.Application.Jobs.IJobProgressStore progressStore,
        ILogger<RunMuseumScraperCommandHandler> logger)
    {
        _batchScraper = batchScraper;
        _dbContext = dbContext;
        _notificationService = notificationService;
        _resolver = resolver;
        _progressStore = progressStore;
        _logger = logger;
    }

    public async Task<RunMuseumScraperResult> HandleAsync(
        RunMuseumScraperCommand command,
        CancellationToken cancellationToken)
    {
        // The result is filled in step by step; the early-return and catch paths set only some of
        // its fields, leaving the rest at their defaults.
        var result = new RunMuseumScraperResult();

        // Create pipeline run record
        var pipelineRun = DataPipelineRun.Create("MuseumScraper", command.RunType);
        _dbContext.DataPipelineRuns.Add(pipelineRun);
        // Saved before scraping starts, so the catch block below calls Fail on a run row that
        // already exists rather than on an unsaved one.
        await _dbContext.SaveChangesAsync(cancellationToken);

        result.PipelineRunId = pipelineRun.Id;

        try
        {
            // Load museums from database
            IQueryable<MuseumScrapingAudit> query = _dbContext.MuseumScrapingAudits
                .AsNoTracking()
                .Where(a => a.IsActive && a.ScrapingAllowed)
                .OrderBy(a => a.Priority == "HIGH" ? 0 : a.Priority == "MEDIUM" ? 1 : 2)
                .ThenBy(a => a.MuseumName);

            // Filter by priority if specified
            if (!string.IsNullOrEmpty(command.Priority))
            {
                // The filter is added on top of the ordered query, so with Priority "HIGH" only
                // HIGH rows remain, still sorted by name; rows with any priority other than HIGH
                // or MEDIUM get sort key 2 and come after both.
                query = query.Where(a => a.Priority == command.Priority);
            }

            // AsNoTracking makes the audit rows read-only here, so the later SaveChangesAsync
            // calls never write changes to them.
            var museumAudits = await query.ToListAsync(cancellationToken);

            if (museumAudits.Count == 0)
            {
                _logger.LogWarning("No scrapable museums found in database - skipping scraper run");
                // An empty selection still completes the run with all-zero counts and a skipped
                // marker, and reports Success true with an explanatory ErrorMessage, so a non-null
                // ErrorMessage alone does not mean failure.
                pipelineRun.Complete(0, 0, 0, 0, "{ \"skipped\": true, \"reason\": \"No scrapable museums in database\" }");
                await _dbContext.SaveChangesAsync(cancellationToken);
                result.Success = true;
                result.ErrorMessage = "No scrapable museums found in database";
                return result;
            }

            var museums = _batchScraper.LoadMuseumsFromAuditRecords(museumAudits);

            // Limit museums if specified
            if (command.MaxMuseums.HasValue)
            {
                // The limit is applied after conversion and cuts the priority-ordered list: with
                // 40 museums and MaxMuseums 10, only the first 10 are scraped.
                museums = museums.Take(command.MaxMuseums.Value).ToList();
            }

            _logger.LogInformation("Loaded {Count} museums for scraping from database", museums.Count);

            // Persist equipment as the batch produces it inside the loop.
            var persistedCount = 0;
            var museumsProcessed = 0;
            // Captured once for the progress text, which reads like "running… 3/10 museums · 46
            // pieces persisted".
            var totalMuseums = museums.Count;
            var scrapeResult = await _batchScraper.ScrapeMuseumsAsync(
                museums,
                command.MaxConcurrent,
                async (museumResult, ct) =>
                {
                    // Only successful museum results are persisted; a failed museum still counts
                    // toward museumsProcessed.
                    if (museumResult.Success)
                    {
                        foreach (var equipment in museumResult.Equipment)
                        {
                            // Each piece is upserted on its own, so one failing piece is logged
                            // and skipped without stopping the rest of that museum or the batch.
                            try
                            {
                                // persistedCount grows only when the upsert returns non-null, so
                                // it can be below TotalEquipment: 50 scraped pieces with 4 null
                                // returns gives 46.
                                if (await _resolver.UpsertKnownPrototypeAsync(equipment, ct) is not null)
                                    persistedCount++;
                            }
                            catch (Exception entEx)
                            {
                                _logger.LogWarning(entEx,
                                    "Failed to persist scraped equipment {Display} from {Museum}; continuing.",
                                    equipment.GetDisplayName(), museumResult.MuseumName);
                            }
                        }
                    }

                    museumsProcessed++;
                    // Progress writes are optional; with no ProgressJobName nothing is stored. The
                    // write uses the callback's token ct.
                    if (!string.IsNullOrEmpty(command.ProgressJobName))
                        await _progressStore.SetAsync(command.ProgressJobName,
                            $"running… {museumsProcessed}/{totalMuseums} museums · {persistedCount} pieces persisted (latest: {museumResult.MuseumName})",
                            cancellationToken: ct);
                },
                cancellationToken);

            _logger.LogInformation(
                "Scraping complete: {Success}/{Total} museums, {Equipment} total equipment, {Persisted} persisted, {Duration}s",
                scrapeResult.SuccessCount, scrapeResult.TotalMuseums, scrapeResult.TotalEquipment,
                persistedCount, scrapeResult.DurationSeconds);

            // Serialize anonymous projection so the dashboard can show per-museum cards.
            var resultsJson = System.Text.Json.JsonSerializer.Serialize(
                scrapeResult.MuseumResults.Select(r => new
                {
                    museumName = r.MuseumName,
                    country = r.Country,
                    success = r.Success,
                    equipmentCount = r.EquipmentCount,
                    errorMessage = r.ErrorMessage,
                    durationSeconds = r.DurationSeconds
                }));

            // The run stores the scraper's totals; persistedCount goes only into the log and the
            // returned result.
            pipelineRun.Complete(
                scrapeResult.TotalMuseums,
                scrapeResult.SuccessCount,
                scrapeResult.FailureCount,
                scrapeResult.TotalEquipment,
                resultsJson);

            // If this save throws, control moves to the catch block and the run is marked failed
            // instead.
            await _dbContext.SaveChangesAsync(cancellationToken);

            result.Success = true;
            result.TotalMuseums = scrapeResult.TotalMuseums;
            result.SuccessCount = scrapeResult.SuccessCount;
            result.FailureCount = scrapeResult.FailureCount;
            result.TotalEquipment = scrapeResult.TotalEquipment;
            result.PersistedCount = persistedCount;
            result.DurationSeconds = scrapeResult.DurationSeconds;
            result.ResultsJson = resultsJson;

            // Send notification if failure rate is high
            if (pipelineRun.ShouldAlert)
            {
                // After a completed batch an alert goes out only when ShouldAlert is true; the
                // catch path below notifies every time.
                await SendFailureNotificationAsync(pipelineRun, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Museum scraper failed");

            // Fail records only ex.Message; the full exception goes to the log above. A throw from
            // this SaveChangesAsync leaves HandleAsync uncaught.
            pipelineRun.Fail(ex.Message);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Send notification on failure
            await SendFailureNotificationAsync(pipelineRun, cancellationToken);

            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Looks up the SuperAdmin role, collects its user ids, sends each the same system
    /// notification, then marks the run as notified and saves. Every exception is caught and
    /// logged, so a notification problem never changes the handler's result.
    /// </summary>
    private async Task SendFailureNotificationAsync(
        DataPipelineRun run,
        CancellationToken cancellationToken)
    {
        try
        {
            // Find all SuperAdmin users to notify
            var superAdminRole = await _dbContext.Roles
                .FirstOrDefaultAsync(r => r.Name == "SuperAdmin", cancellationToken);

            // A missing role, like an empty member list below, ends with a warning and leaves the
            // run not marked as notified.
            if (superAdminRole == null)
            {
                _logger.LogWarning("SuperAdmin role not found - cannot send failure notification");
                return;
            }

            var superAdminUserIds = await _dbContext.UserRoles
                .Where(ur => ur.RoleId == superAdminRole.Id)
                .Select(ur => ur.UserId)
                .ToListAsync(cancellationToken);

            if (superAdminUserIds.Count == 0)
            {
                _logger.LogWarning("No SuperAdmin users found - cannot send failure notification");
                return;
            }

            // The failure rate is a percentage with one decimal: 3 failures out of 12 items gives
            // "25.0"; with zero total items it is reported as "100".
            var failureRate = run.TotalItems > 0
                ? ((decimal)run.FailureCount / run.TotalItems * 100).ToString("F1")
                : "100";

            var title = $"Data Pipeline Alert: {run.RunType}";
            // A run whose Status reads "Failed" gets its stored error message; any other status
            // gets the failure-rate text.
            var message = run.Status == "Failed"
                ? $"Pipeline run failed with error: {run.ErrorMessage}"
                : $"High failure rate ({failureRate}%): {run.FailureCount} of {run.TotalItems} items failed. View details in Admin > Data Pipeline.";

            // Send notification to each SuperAdmin
            foreach (var userId in superAdminUserIds)
            {
                // Users are notified one at a time; if one send throws, the remaining users are
                // skipped and MarkNotificationSent is not reached.
                await _notificationService.SendSystemNotificationAsync(
                    userId, title, message, cancellationToken);
            }

            // Mark notification as sent on the DataPipelineRun aggregate
            run.MarkNotificationSent();
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Failure notifications sent to {Count} SuperAdmin users",
                superAdminUserIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send failure notification");
            // Don't throw - notification failure shouldn't break the pipeline
        }
    }
}
