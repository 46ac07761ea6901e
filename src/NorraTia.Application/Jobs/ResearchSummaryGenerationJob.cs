/*
 * A daily scheduled job that picks up to 50 research entities with at least three non-citation
 * facts, has the Grok research service summarise each one, and creates or updates a
 * ResearchEntitySummary row. ExecuteAsync gets candidates from GetEntitiesNeedingSummaryAsync and
 * passes each to GenerateSummaryForEntityAsync, pausing two seconds between entities. A summary
 * counts as stale when a truncated SHA-256 of the entity's sorted fact strings differs from the
 * hash stored with it; a match skips the Grok call. Failures for a single entity are counted and
 * logged without stopping the run, while cancellation and outer errors are logged and rethrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities.Research;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Generates AI summaries for research entities using Grok.
/// Identifies entities that have facts but no summaries, or whose summaries are stale (facts changed).
/// </summary>
public class ResearchSummaryGenerationJob : IScheduledJob
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IGrokResearchService _grokService;
    private readonly ILogger<ResearchSummaryGenerationJob> _logger;

    public string JobName => "research-summary-generation";
    public string Description => "Generates AI summaries for research entities using Grok";
    public string? CronExpression => "0 4 * * *"; // 4 AM daily
    public TimeSpan? Interval => null;
    /// <summary>
    /// Fifty entities with two-second pauses already spend about 100 seconds waiting, before any
    /// Grok or database time.
    /// </summary>
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;

    public ResearchSummaryGenerationJob(
        IApplicationDbContext dbContext,
        IGrokResearchService grokService,
        ILogger<ResearchSummaryGenerationJob> logger)
    {
        _dbContext = dbContext;
        _grokService = grokService;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting Research Summary Generation Job");

        int generated = 0;
        int updated = 0;
        int failed = 0;
        const int maxItemsPerRun = 50; // Limit to avoid excessive Grok API calls

        try
        {
            // Find entities that need summary generation
            var entitiesToSummarize = await GetEntitiesNeedingSummaryAsync(maxItemsPerRun, cancellationToken);

            // An empty candidate list returns before the completion log, so that log line appears
            // only when at least one candidate was found.
            if (!entitiesToSummarize.Any())
            {
                _logger.LogInformation("No research entities need summary generation");
                return;
            }

            _logger.LogInformation("Found {Count} entities needing summary generation", entitiesToSummarize.Count);

            foreach (var entity in entitiesToSummarize)
            {
                // Breaking here still reaches the completion log with partial counts; a
                // cancellation during the delay instead throws from Task.Delay into the
                // cancellation handler.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // A result with both flags false (facts unchanged, no facts left, or a Grok
                    // failure) adds to none of the three counters.
                    var result = await GenerateSummaryForEntityAsync(entity, cancellationToken);
                    if (result.IsNew) generated++;
                    else if (result.IsUpdated) updated++;
                }
                catch (Exception ex)
                {
                    // This also catches exceptions raised by the database or Grok calls for this
                    // entity, so one bad entity is counted here and the loop moves on.
                    failed++;
                    _logger.LogWarning(ex, "Failed to generate summary for {EntityType}/{EntityId}",
                        entity.EntityType, entity.EntityId);
                }

                // Delay between Grok calls to avoid rate limiting
                await Task.Delay(2000, cancellationToken);
            }

            _logger.LogInformation(
                "Research Summary Generation complete: {Generated} new, {Updated} updated, {Failed} failed",
                generated, updated, failed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this job's own token was cancelled; an OperationCanceledException
            // from another source falls through to the general handler below.
            _logger.LogInformation("Research Summary Generation cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Research Summary Generation failed");
            throw;
        }
    }

    private async Task<List<EntityToSummarize>> GetEntitiesNeedingSummaryAsync(
        int maxItems,
        CancellationToken cancellationToken)
    {
        // Loads the type, id and hash of every stored summary into memory for the lookup below.
        var existingSummaries = await _dbContext.ResearchEntitySummaries
            .Select(s => new { s.EntityType, s.EntityId, s.FactsHash })
            .ToListAsync(cancellationToken);

        // Relies on one summary per (EntityType, EntityId) pair, since ToDictionary throws on a
        // repeated key and the whole run would fail.
        var summaryLookup = existingSummaries
            .ToDictionary(x => (x.EntityType, x.EntityId), x => x.FactsHash);

        // Get entities with facts
        var entitiesWithFacts = await _dbContext.ResearchFacts
            .Where(f => f.FactType != "Citation")
            .GroupBy(f => new { f.EntityType, f.EntityId })
            .Select(g => new
            {
                g.Key.EntityType,
                g.Key.EntityId,
                FactCount = g.Count()
            })
            .Where(x => x.FactCount >= 3) // At least 3 facts for a meaningful summary
            // Entities without a summary come first, so summarised ones cannot fill the cap.
            .OrderBy(x => _dbContext.ResearchEntitySummaries
                .Any(s => s.EntityType == x.EntityType && s.EntityId == x.EntityId))
            .ThenByDescending(x => x.FactCount)
            .Take(maxItems * 2) // Over-fetch to account for already-summarized
            .ToListAsync(cancellationToken);

        // The query returns up to twice the cap, entities without a summary first and then by fact
        // count descending; for example, with 10 unsummarised and 200 summarised entities, this
        // loop keeps those 10 plus the 40 summarised ones with the most facts.
        var needsSummary = new List<EntityToSummarize>();

        foreach (var entity in entitiesWithFacts)
        {
            var key = (entity.EntityType, entity.EntityId);

            // Both branches add the entity; they differ only in the stored hash carried along,
            // which null marks as never summarised.
            if (!summaryLookup.TryGetValue(key, out var existingHash))
            {
                // No summary exists
                needsSummary.Add(new EntityToSummarize(
                    entity.EntityType,
                    entity.EntityId,
                    entity.FactCount,
                    null));
            }
            else
            {
                // Summary exists but facts may have changed - will check hash during generation
                needsSummary.Add(new EntityToSummarize(
                    entity.EntityType,
                    entity.EntityId,
                    entity.FactCount,
                    existingHash));
            }

            // Summarised entities with unchanged facts still take a slot here and are skipped
            // later, so the number of Grok calls can be well below the cap.
            if (needsSummary.Count >= maxItems)
                break;
        }

        return needsSummary;
    }

    private async Task<SummaryGenerationResult> GenerateSummaryForEntityAsync(
        EntityToSummarize entity,
        CancellationToken cancellationToken)
    {
        // Fetch facts for this entity
        var facts = await _dbContext.ResearchFacts
            .Where(f => f.EntityType == entity.EntityType && f.EntityId == entity.EntityId && f.FactType != "Citation")
            .OrderBy(f => f.FactType)
            .Select(f => new { f.FactType, f.FactValue })
            .ToListAsync(cancellationToken);

        // Facts can be removed between candidate selection and this query, so an empty set is
        // treated as nothing to do rather than an error.
        if (!facts.Any())
        {
            return new SummaryGenerationResult(false, false);
        }

        // Compute hash of current facts
        var factsHash = ComputeFactsHash(facts.Select(f => $"{f.FactType}:{f.FactValue}"));

        // Check if regeneration needed
        if (entity.ExistingHash == factsHash)
        {
            // A null ExistingHash never equals a computed hash, so an entity without a summary
            // always goes on to Grok.
            _logger.LogDebug("Facts unchanged for {EntityType}/{EntityId}, skipping",
                entity.EntityType, entity.EntityId);
            return new SummaryGenerationResult(false, false);
        }

        // Get entity name from facts (look for RoadNumber, ReportingMark, RailroadName)
        var entityName = GetEntityName(facts);

        // Format facts for Grok
        var factStrings = facts.Select(f => $"{f.FactType}: {f.FactValue}").ToList();

        // Generate summary using Grok
        var result = await _grokService.GenerateSummaryAsync(
            entity.EntityType, entity.EntityId, entityName, factStrings, cancellationToken);

        // A failed or empty Grok response returns quietly, so it is not counted as failed and the
        // entity stays a candidate for the next run.
        if (!result.Success || string.IsNullOrEmpty(result.Summary))
        {
            _logger.LogWarning("Grok failed to generate summary: {Error}", result.ErrorMessage);
            return new SummaryGenerationResult(false, false);
        }

        // Check if updating existing summary or creating new
        var existingSummary = await _dbContext.ResearchEntitySummaries
            .FirstOrDefaultAsync(s => s.EntityType == entity.EntityType && s.EntityId == entity.EntityId, cancellationToken);

        // Serialized before the branch because both the update and the create paths store
        // highlights as a JSON string.
        var highlightsJson = JsonSerializer.Serialize(result.Highlights);

        // Re-reading the row gives a tracked entity to modify, instead of relying only on the hash
        // captured during candidate selection.
        if (existingSummary != null)
        {
            // Update existing
            existingSummary.UpdateSummary(
                result.Summary,
                result.FactsUsed,
                highlightsJson,
                factsHash);

            _logger.LogDebug("Updated summary for {EntityType}/{EntityId}",
                entity.EntityType, entity.EntityId);

            // Each entity is saved on its own, so summaries written earlier in the run persist
            // even if a later entity throws.
            await _dbContext.SaveChangesAsync(cancellationToken);

            return new SummaryGenerationResult(false, true);
        }

        // Create new
        var summary = ResearchEntitySummary.Create(
            entity.EntityType,
            entity.EntityId,
            result.Summary,
            "Grok",
            result.FactsUsed,
            highlightsJson,
            factsHash);

        _dbContext.ResearchEntitySummaries.Add(summary);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Math.Min keeps Substring in range for summaries shorter than 100 characters.
        _logger.LogInformation(
            "Generated summary for {EntityType}/{EntityId}: {Summary}",
            entity.EntityType, entity.EntityId, result.Summary.Substring(0, Math.Min(100, result.Summary.Length)));

        return new SummaryGenerationResult(true, false);
    }

    private static string ComputeFactsHash(IEnumerable<string> facts)
    {
        // Sorting first makes the hash independent of fact order; facts "RoadNumber:123" and
        // "Builder:X" always join as "Builder:X|RoadNumber:123".
        var combined = string.Join("|", facts.OrderBy(f => f));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        // SHA-256 yields 32 bytes, which is 64 uppercase hex characters, so the stored hash keeps
        // 8 bytes of it.
        return Convert.ToHexString(bytes)[..16]; // First 16 chars of hex hash
    }

    /// <summary>
    /// Takes dynamic because it receives anonymous-typed facts, so FactType and FactValue are
    /// resolved at run time.
    /// </summary>
    private static string GetEntityName(IEnumerable<dynamic> facts)
    {
        var factList = facts.ToList();

        // Priority order for entity naming
        var roadNumber = factList.FirstOrDefault(f => f.FactType == "RoadNumber")?.FactValue;
        var reportingMark = factList.FirstOrDefault(f => f.FactType == "ReportingMark")?.FactValue;
        var railroadName = factList.FirstOrDefault(f => f.FactType == "RailroadName")?.FactValue
            ?? factList.FirstOrDefault(f => f.FactType == "RailroadFullName")?.FactValue;

        // Name priority is reporting mark with road number, then railroad name (or full name) with
        // road number, then road number or reporting mark alone; "ABC" and "123" give "ABC 123".
        if (!string.IsNullOrEmpty(reportingMark) && !string.IsNullOrEmpty(roadNumber))
            return $"{reportingMark} {roadNumber}";

        if (!string.IsNullOrEmpty(railroadName) && !string.IsNullOrEmpty(roadNumber))
            return $"{railroadName} {roadNumber}";

        return roadNumber ?? reportingMark ?? "Unknown Equipment";
    }

    /// <summary>
    /// ExistingHash holds the hash saved with the current summary, or null when the entity has
    /// none.
    /// </summary>
    private record EntityToSummarize(
        string EntityType,
        Guid EntityId,
        int FactCount,
        string? ExistingHash);

    /// <summary>
    /// The generation method never sets both flags to true; both false means the entity was skipped
    /// or Grok gave no usable summary.
    /// </summary>
    private record SummaryGenerationResult(
        bool IsNew,
        bool IsUpdated);
}
