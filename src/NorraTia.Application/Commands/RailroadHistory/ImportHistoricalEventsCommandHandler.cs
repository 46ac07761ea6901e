/*
 * Imports a batch of historical railroad events. Each item is validated, then matched by content
 * hash against stored events that are not soft-deleted and against items added earlier in the same
 * batch. A match is either updated in place or counted as a duplicate, and an unmatched item is
 * created. All changes are written by a single SaveChangesAsync after the loop. An exception for
 * one item becomes an entry in Failures and the loop goes on; an exception outside the loop, such
 * as during the hash load or the final save, returns Success = false with the exception message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

public class ImportHistoricalEventsCommandHandler : ICommandHandler<ImportHistoricalEventsCommand, ImportHistoricalEventsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly Microsoft.Extensions.Logging.ILogger<ImportHistoricalEventsCommandHandler> _logger;

    /// <summary>
    /// Checks only the shape two digits, dash, two digits, so "02-30" and "13-45" both pass.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MonthDayRegex = new(@"^\d{2}-\d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public ImportHistoricalEventsCommandHandler(IApplicationDbContext context, Microsoft.Extensions.Logging.ILogger<ImportHistoricalEventsCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ImportHistoricalEventsResult> HandleAsync(ImportHistoricalEventsCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Starting import of {Count} historical events from source: {Source}",
                command.Events.Count, command.Source);

            // Load all existing content hashes for deduplication (lightweight - only hash + id + title)
            var existingHashes = await _context.RailroadHistoricalEvents
                .Where(e => e.DeletedAt == null && e.ContentHash != null)
                .Select(e => new { e.Id, e.ContentHash, e.Title })
                .ToListAsync(cancellationToken);

            // ToDictionary throws if two stored events share a hash, and the outer catch then
            // turns the whole import into Success = false.
            var existingHashMap = existingHashes
                .Where(e => e.ContentHash != null)
                .ToDictionary(e => e.ContentHash!, e => (e.Id, e.Title));

            // Success starts true and per-item failures never reset it; only the outer catch
            // reports false.
            var result = new ImportHistoricalEventsResult { Success = true };

            foreach (var item in command.Events)
            {
                try
                {
                    // Every problem in the item is reported together, joined by "; ", rather than
                    // only the first one.
                    var validationErrors = ValidateItem(item);
                    if (validationErrors.Any())
                    {
                        result.Failures.Add(new ImportFailure
                        {
                            Title = item.Title,
                            MonthDay = item.MonthDay,
                            EventYear = item.EventYear,
                            Reason = string.Join("; ", validationErrors)
                        });
                        result.FailedCount++;
                        continue;
                    }

                    // The hash covers month-day, year, title, railroad name and location only, so
                    // an item that differs just in its descriptions or priority still matches the
                    // stored event.
                    var contentHash = RailroadHistoricalEvent.ComputeContentHash(
                        item.MonthDay, item.EventYear, item.Title, item.RailroadName, item.Location);

                    if (existingHashMap.TryGetValue(contentHash, out var existing))
                    {
                        // UpdateExisting is checked before SkipDuplicates, so an updated match is
                        // counted in UpdatedCount and never in DuplicateCount.
                        if (command.UpdateExisting)
                        {
                            // The map holds only id and title, so the full entity is loaded here
                            // to be modified and tracked.
                            var entity = await _context.RailroadHistoricalEvents
                                .FirstAsync(e => e.Id == existing.Id, cancellationToken);

                            entity.UpdateDetails(
                                item.Title, item.ShortDescription, item.DetailedDescription,
                                item.EventType, item.RailroadName, item.Location, item.Country,
                                item.Keywords, null, item.SourceUrl, item.SourceAttribution, item.ImageUrl);
                            entity.SetPriority(item.Priority);

                            result.UpdatedCount++;
                            _logger.LogDebug(
                                "Updated existing event: {Title} ({MonthDay}/{Year}) - replaced: {OldTitle}",
                                item.Title, item.MonthDay, item.EventYear, existing.Title);
                        }
                        else
                        {
                            // A duplicate that is not skipped is added to Failures without raising
                            // FailedCount, so Failures can hold more entries than FailedCount.
                            result.DuplicateCount++;
                            if (!command.SkipDuplicates)
                            {
                                result.Failures.Add(new ImportFailure
                                {
                                    Title = item.Title,
                                    MonthDay = item.MonthDay,
                                    EventYear = item.EventYear,
                                    Reason = $"Event already exists for this date: '{existing.Title}'"
                                });
                            }
                        }
                        continue;
                    }

                    // Attribution falls back from the item to command.Source and then to "": an
                    // item without one, imported with Source "archive", is stored with "archive".
                    var newEvent = RailroadHistoricalEvent.Create(
                        item.MonthDay, item.EventYear, item.Title,
                        item.ShortDescription, item.DetailedDescription, item.Priority,
                        item.EventType, item.RailroadName, item.Location, item.Country,
                        item.Keywords, null, item.SourceUrl,
                        item.SourceAttribution ?? command.Source ?? "",
                        item.ImageUrl, item.ContentRating, item.ContentWarnings,
                        item.FatalityCount, item.InjuryCount);

                    // AddAsync only tracks the entity; nothing reaches the database until
                    // SaveChangesAsync after the loop, although the Id from Create is already
                    // reported.
                    await _context.RailroadHistoricalEvents.AddAsync(newEvent, cancellationToken);
                    result.ImportedEventIds.Add(newEvent.Id);
                    result.ImportedCount++;

                    // Registering the new hash makes a later identical item in this same batch
                    // count as a duplicate instead of being inserted twice.
                    existingHashMap[contentHash] = (newEvent.Id, item.Title);

                    _logger.LogDebug("Imported new event: {Title} ({MonthDay}/{Year})", item.Title, item.MonthDay, item.EventYear);
                }
                catch (Exception ex)
                {
                    // Catching per item keeps one bad event from aborting the rest of the batch.
                    result.Failures.Add(new ImportFailure
                    {
                        Title = item.Title,
                        MonthDay = item.MonthDay,
                        EventYear = item.EventYear,
                        Reason = ex.Message
                    });
                    result.FailedCount++;
                    _logger.LogWarning(ex, "Failed to import event: {Title}", item.Title);
                }
            }

            // If this save throws, the outer catch returns a new result, so the counts and
            // imported ids gathered above are discarded.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Import completed - Imported: {Imported}, Updated: {Updated}, Duplicates: {Duplicates}, Failed: {Failed}",
                result.ImportedCount, result.UpdatedCount, result.DuplicateCount, result.FailedCount);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing historical events from {Source}", command.Source);
            return new ImportHistoricalEventsResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Returns an empty list for a valid item; the caller treats any entry as a failure.
    /// </summary>
    private List<string> ValidateItem(HistoricalEventImportItem item)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(item.MonthDay))
            errors.Add("MonthDay is required");
        else if (!MonthDayRegex.IsMatch(item.MonthDay))
            errors.Add("MonthDay must be in MM-DD format");

        // The range is inclusive and uses the current UTC year, so 1800 passes and next year's
        // events are rejected.
        if (item.EventYear < 1800 || item.EventYear > DateTime.UtcNow.Year)
            errors.Add($"EventYear must be between 1800 and {DateTime.UtcNow.Year}");

        if (string.IsNullOrWhiteSpace(item.Title))
            errors.Add("Title is required");

        if (string.IsNullOrWhiteSpace(item.ShortDescription))
            errors.Add("ShortDescription is required");

        if (string.IsNullOrWhiteSpace(item.DetailedDescription))
            errors.Add("DetailedDescription is required");

        // Only the length is checked: null or empty passes, "US" passes, "USA" fails.
        if (!string.IsNullOrEmpty(item.Country) && item.Country.Length != 2)
            errors.Add("Country must be a 2-letter ISO code");

        return errors;
    }
}
