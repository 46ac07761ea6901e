/*
 * Entry point for a JMRI roster upload. HandleAsync parses the XML with DTD processing ignored and
 * collects locomotive elements from either the full-roster or single-locomotive layout. It then
 * loads the organization's non-deleted decoder configurations and rolling stock once and passes
 * each element, with those shared collections, to ProcessLocomotiveEntryAsync. Per-entry statuses
 * are counted into the result, then a single SaveChangesAsync writes everything staged, except in
 * Preview mode. Failures are reported through the result's Errors list and Success flag; every
 * return wraps the result in a successful Result.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Shared;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Integrations;

using RollingStock = NorraTia.Domain.Entities.RollingStock;

/// <summary>
/// Imports JMRI roster files (full roster export or single locomotive export)
/// into decoder configurations, matching or creating rolling stock as needed.
/// </summary>
public partial class ImportJmriRosterFileCommandHandler : ICommandHandler<ImportJmriRosterFileCommand, Result<ImportJmriRosterFileResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ImportJmriRosterFileCommandHandler> _logger;

    public ImportJmriRosterFileCommandHandler(
        IApplicationDbContext context,
        ILogger<ImportJmriRosterFileCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ImportJmriRosterFileResult>> HandleAsync(ImportJmriRosterFileCommand command, CancellationToken cancellationToken = default)
    {
        var result = new ImportJmriRosterFileResult();

        try
        {
            // Parse XML. DtdProcessing.Ignore mitigates XXE/billion-laughs DoS
            // on API-key-authenticated upload.
            XDocument doc;
            try
            {
                // A null XmlResolver means no external entity or DTD is fetched while loading.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using var textReader = new StringReader(command.XmlContent);
                using var xmlReader = XmlReader.Create(textReader, settings);
                doc = XDocument.Load(xmlReader);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse JMRI roster XML");
                result.Errors.Add($"Invalid XML format: {ex.Message}");
                // Parse failures come back as a successful Result carrying an error message, so
                // callers must check Errors rather than the Result.
                return Result<ImportJmriRosterFileResult>.Success(result);
            }

            var root = doc.Root;
            if (root == null)
            {
                result.Errors.Add("Empty XML document");
                return Result<ImportJmriRosterFileResult>.Success(result);
            }

            // Determine format type
            List<XElement> locomotiveElements;
            // LocalName ignores any namespace on the root element.
            if (root.Name.LocalName == "roster-config")
            {
                // Format 1: Full roster export
                var rosterElement = root.Element("roster");
                // A roster-config without a roster element yields no entries, a total of 0 and no
                // error.
                locomotiveElements = rosterElement?.Elements("locomotive").ToList() ?? [];
            }
            else if (root.Name.LocalName == "locomotive-config")
            {
                // Format 2: Single locomotive export
                var locElement = root.Element("locomotive");
                locomotiveElements = locElement != null ? [locElement] : [];
            }
            else
            {
                result.Errors.Add($"Unknown XML format. Expected 'roster-config' or 'locomotive-config', got '{root.Name.LocalName}'");
                return Result<ImportJmriRosterFileResult>.Success(result);
            }

            result.TotalEntries = locomotiveElements.Count;
            // The assigned set built below starts with every stock that already has a
            // configuration.
            _logger.LogInformation("Found {Count} locomotive entries to import", locomotiveElements.Count);

            // Load existing decoder configurations for this org
            var existingConfigs = await _context.DecoderConfigurations
                .Where(dc => dc.OrganizationId == command.OrganizationId && dc.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Load all rolling stock for matching
            var rollingStocks = await _context.RollingStocks
                .Where(rs => rs.OrganizationId == command.OrganizationId && rs.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Track which rolling stock have already been assigned in this import batch
            // to prevent two JMRI entries from matching the same inventory item
            var assignedRollingStockIds = new HashSet<Guid>(
                existingConfigs.Select(dc => dc.RollingStockId));

            // Process each locomotive entry
            foreach (var locoElement in locomotiveElements)
            {
                // Entries run in file order and share the loaded lists and the assigned set, so
                // the first entry to match a locomotive claims it.
                var entryResult = await ProcessLocomotiveEntryAsync(
                    locoElement,
                    command,
                    existingConfigs,
                    rollingStocks,
                    assignedRollingStockIds,
                    cancellationToken);

                result.EntryResults.Add(entryResult);

                // Preview entries are kept only in EntryResults and count toward no total.
                switch (entryResult.Status)
                {
                    case JmriEntryStatus.Created:
                        result.ImportedCount++;
                        // A Created status without an id still increments the count but adds
                        // nothing to the id list.
                        if (entryResult.DecoderConfigurationId.HasValue)
                            result.CreatedConfigurationIds.Add(entryResult.DecoderConfigurationId.Value);
                        break;
                    case JmriEntryStatus.Updated:
                        result.UpdatedCount++;
                        if (entryResult.DecoderConfigurationId.HasValue)
                            result.UpdatedConfigurationIds.Add(entryResult.DecoderConfigurationId.Value);
                        break;
                    case JmriEntryStatus.Skipped:
                        result.SkippedCount++;
                        break;
                    case JmriEntryStatus.Error:
                        result.ErrorCount++;
                        break;
                    case JmriEntryStatus.Preview:
                        // Preview doesn't count as imported
                        break;
                }
            }

            // Save changes if not preview mode
            if (command.ImportMode != JmriImportMode.Preview)
            {
                try
                {
                    // One call writes every add and edit staged by all entries.
                    await _context.SaveChangesAsync(cancellationToken);
                }
                catch (DbUpdateException ex)
                {
                    _logger.LogError(ex, "Database error saving JMRI import. Created={Created}, Updated={Updated}",
                        result.ImportedCount, result.UpdatedCount);

                    // The inner exception usually carries the database's own message, so it is
                    // preferred over the wrapper's.
                    result.Errors.Add($"Import failed: {ex.InnerException?.Message ?? ex.Message}");
                    result.Success = false;
                    return Result<ImportJmriRosterFileResult>.Success(result);
                }
            }

            // Only clear success if there were actual errors (not skipped entries)
            result.Success = result.ErrorCount == 0 || result.ImportedCount > 0 || result.UpdatedCount > 0;
            // Success, set just above, is true when no entry failed or when at least one was
            // created or updated. Example: 2 errors and 1 created give true; 2 errors alone give
            // false; an all-skipped file gives true.
            _logger.LogInformation(
                "JMRI roster import complete: {Imported} created, {Updated} updated, {Skipped} skipped, {Errors} errors",
                result.ImportedCount, result.UpdatedCount, result.SkippedCount, result.ErrorCount);

            return Result<ImportJmriRosterFileResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-entry handler, such as loading from the database or
            // a cancellation, and reports them in Errors.
            _logger.LogError(ex, "Error importing JMRI roster file");
            result.Errors.Add($"Import failed: {ex.Message}");
            return Result<ImportJmriRosterFileResult>.Success(result);
        }
    }
}
