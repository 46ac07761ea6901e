/*
 * Revalues rolling stock for every organization whose active subscription plan turns on automated
 * valuations. HandleAsync loads active subscriptions across tenants and picks the qualifying
 * organizations. For each one it calls ProcessOrganizationValuationsAsync, which revalues items
 * not valued in the last seven days, adds a history record per new value and saves once per
 * organization. The returned counts and value totals are folded into the overall result and a
 * per-organization summary, then SendOrganizationValuationEmailAsync mails that organization's
 * figures. Errors from an item, an organization or the whole run are caught, logged and counted or
 * flagged instead of propagating, and one injected database context serves every organization in
 * the run.
 */
using NorraTia.Application.Common;

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Handles the command by walking organizations one after another, so a slow or failing
/// organization delays the rest but does not stop them.
/// </summary>
public class ProcessAutomatedValuationsCommandHandler : ICommandHandler<ProcessAutomatedValuationsCommand, ProcessAutomatedValuationsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IValuationService _valuationService;
    private readonly IEmailService _emailService;
    private readonly ILogger<ProcessAutomatedValuationsCommandHandler> _logger;

    public ProcessAutomatedValuationsCommandHandler(
        IApplicationDbContext context,
        IValuationService valuationService,
        IEmailService emailService,
        ILogger<ProcessAutomatedValuationsCommandHandler> logger)
    {
        _context = context;
        _valuationService = valuationService;
        _emailService = emailService;
        _logger = logger;
    }

    /// <summary>
    /// Success stays true when individual organizations or items fail; those failures only raise
    /// Errors. It becomes false only when the subscription query or setup throws.
    /// </summary>
    public async Task<ProcessAutomatedValuationsResult> HandleAsync(ProcessAutomatedValuationsCommand command, CancellationToken cancellationToken = default)
    {
        // Success starts true and is cleared only in the outer catch. Counters accumulated before
        // a fatal error stay in the returned result.
        var result = new ProcessAutomatedValuationsResult { Success = true };

        try
        {
            _logger.LogInformation("Starting automated valuations processing");

            // Get all organizations with automated valuations feature enabled
            // We need to check via their active subscription's plan
            var activeSubscriptions = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.Status == SubscriptionStatus.Active &&
                           s.Organization.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // The feature flag is read in memory after loading; DistinctBy keeps each organization
            // once even if it has several active subscriptions.
            var organizationsWithFeature = activeSubscriptions
                .Where(s => s.Plan.Features.AutomatedValuationsEnabled)
                .Select(s => s.Organization)
                .DistinctBy(o => o.Id)
                .ToList();

            // With no qualifying organization the run ends here, returning Success true and all
            // counters at zero, and no email is sent.
            if (!organizationsWithFeature.Any())
            {
                _logger.LogInformation("No organizations with automated valuations enabled");
                return result;
            }

            _logger.LogInformation("Found {Count} organization(s) with automated valuations enabled",
                organizationsWithFeature.Count);

            // Process each organization
            foreach (var organization in organizationsWithFeature)
            {
                try
                {
                    _logger.LogInformation("Processing valuations for organization {OrgId} ({OrgName})",
                        organization.Id, organization.Name);

                    // Either the item query or SaveChangesAsync can throw inside this call,
                    // landing in the catch below. In that case none of this organization's counts
                    // are added.
                    var orgResult = await ProcessOrganizationValuationsAsync(
                        organization.Id,
                        organization.Name,
                        cancellationToken);

                    // OrganizationsProcessed counts only organizations whose processing returned,
                    // including ones that had no items due.
                    result.OrganizationsProcessed++;
                    result.ItemsProcessed += orgResult.ItemsProcessed;
                    result.ItemsValued += orgResult.ItemsValued;
                    result.ItemsSkipped += orgResult.ItemsSkipped;
                    result.Errors += orgResult.Errors;
                    // Totals cover only items due for revaluation, not an organization's whole
                    // collection.
                    result.TotalPreviousValue += orgResult.PreviousCollectionValue;
                    result.TotalNewValue += orgResult.NewCollectionValue;
                    result.ValuationHistoryRecordsCreated += orgResult.ValuationHistoryRecordsCreated;

                    // Add per-organization summary
                    result.OrganizationSummaries.Add(new OrganizationValuationSummary
                    {
                        OrganizationId = organization.Id,
                        OrganizationName = organization.Name,
                        ItemsProcessed = orgResult.ItemsProcessed,
                        ItemsValued = orgResult.ItemsValued,
                        ItemsSkipped = orgResult.ItemsSkipped,
                        Errors = orgResult.Errors,
                        PreviousCollectionValue = orgResult.PreviousCollectionValue,
                        NewCollectionValue = orgResult.NewCollectionValue
                    });

                    // Send summary email to organization
                    await SendOrganizationValuationEmailAsync(organization, orgResult, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing valuations for organization {OrgId}", organization.Id);
                    // A failed organization adds one error and no summary entry, and the run
                    // carries on with the next.
                    result.Errors++;
                }
            }

            // Written once after the loop. The appreciation figures come from the result type's
            // own properties built on the two accumulated totals.
            _logger.LogInformation(
                "Automated valuations processing complete: {Orgs} organizations, {Items} items ({Valued} valued, {Skipped} skipped), {Errors} errors. " +
                "Total appreciation: {Appreciation:C} ({AppreciationPct:F2}%)",
                result.OrganizationsProcessed, result.ItemsProcessed, result.ItemsValued, result.ItemsSkipped, result.Errors,
                result.TotalAppreciation, result.AppreciationPercent);

            return result;
        }
        catch (Exception ex)
        {
            // Reached when the subscription query fails or any code outside the per-organization
            // try throws. ErrorMessage carries only the exception's message.
            _logger.LogError(ex, "Fatal error processing automated valuations");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Process valuations for a single organization's collection.
    /// </summary>
    private async Task<OrganizationValuationResult> ProcessOrganizationValuationsAsync(Guid organizationId, string organizationName, CancellationToken cancellationToken)
    {
        // Fresh counters per organization, so totals never leak from one organization into the
        // next.
        var result = new OrganizationValuationResult();

        // Get rolling stock items that need valuation (bypass query filters for background processing)
        var itemsNeedingValuation = await _context.RollingStocks
            .IgnoreQueryFilters()
            .Where(rs => rs.OrganizationId == organizationId &&
                        (rs.LastValuationDate == null || rs.LastValuationDate < DateTime.UtcNow.AddDays(-7)) &&
                        rs.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // ItemsProcessed counts every due item, so it equals ItemsValued plus ItemsSkipped plus
        // the item-level Errors of this organization.
        result.ItemsProcessed = itemsNeedingValuation.Count;

        // Returning here skips SaveChangesAsync, since nothing was changed for this organization.
        if (!itemsNeedingValuation.Any())
        {
            _logger.LogInformation("No items needing valuation for organization {OrgId}", organizationId);
            return result;
        }

        _logger.LogInformation("Found {Count} item(s) needing valuation for organization {OrgId}",
            itemsNeedingValuation.Count, organizationId);

        // Calculate previous collection value
        result.PreviousCollectionValue = itemsNeedingValuation.Sum(i => i.CurrentValue ?? 0);

        // Process each item
        foreach (var item in itemsNeedingValuation)
        {
            try
            {
                // An item with no CurrentValue counts as 0, both here and in
                // PreviousCollectionValue, so the two stay consistent.
                var previousValue = item.CurrentValue ?? 0;

                // Calculate new valuation
                var valuationResult = await _valuationService.CalculateValueAsync(item.Id, cancellationToken);

                // A calculation result without a value means the service produced no estimate.
                // That is counted as a skip, not an error.
                if (valuationResult.HasValue)
                {
                    // Update the item with new valuation
                    item.SetValuation(valuationResult.Value);

                    // Create ValuationHistory record for time-series tracking
                    var history = ValuationHistory.Create(
                        organizationId: organizationId,
                        rollingStockId: item.Id,
                        estimatedValue: valuationResult.Value,
                        method: ValuationMethod.AIValuation,
                        source: ValuationSource.AI);

                    // Add notes about automated valuation
                    var changePercent = previousValue > 0
                        ? ((valuationResult.Value - previousValue) / previousValue) * 100
                        : 0m;
                    // The note stores a literal dollar sign before the old value. With previous
                    // 200 and new 250, change is 50/200*100 = 25, written as "Change: +25.0%".
                    // With previous 0 the change is forced to 0 and reads "+0.0%".
                    history.AddNotes(
                        $"Automated weekly valuation. Previous: ${previousValue:N2}, " +
                        $"Change: {(changePercent >= 0 ? "+" : "")}{changePercent:N1}%");

                    // Only staged here; the history rows and item updates are written together by
                    // the single SaveChangesAsync after the loop.
                    _context.ValuationHistories.Add(history);

                    // All three counters move together, one per successful valuation.
                    result.ItemsValued++;
                    result.NewCollectionValue += valuationResult.Value;
                    result.ValuationHistoryRecordsCreated++;

                    // The format puts "+" before zero and positive changes and "-" before negative
                    // ones, so 25 logs as "+25.0" and -12.5 as "-12.5".
                    _logger.LogDebug("Updated valuation for {ReportingMark}: ${Previous:N2} → ${New:N2} ({Change:+0.0;-0.0}%)",
                        item.ReportingMark, previousValue, valuationResult.Value, changePercent);
                }
                else
                {
                    // Keep existing value
                    result.ItemsSkipped++;
                    // A skipped item carries its old value into the new total so the two totals
                    // compare like for like.
                    result.NewCollectionValue += previousValue;

                    // Logged as a warning because the item keeps its previous value and the run
                    // goes on.
                    _logger.LogWarning("Could not calculate valuation for {ReportingMark} (Org {OrgId})",
                        item.ReportingMark, organizationId);
                }
            }
            catch (Exception ex)
            {
                // An item that throws adds nothing to the new total while its old value stays in
                // the previous total, so it reads as a loss.
                result.Errors++;
                // The item is not retried in this run. It stays due, because its LastValuationDate
                // was not updated unless SetValuation ran before the throw.
                _logger.LogError(ex, "Error calculating valuation for item {ItemId} ({ReportingMark}, Org {OrgId})",
                    item.Id, item.ReportingMark, organizationId);
            }
        }

        // Save all changes for this organization
        await _context.SaveChangesAsync(cancellationToken);

        // Worked example: previous 1000 and new 900 give a change of -100 and -10.0 percent. A
        // previous total of 0 yields 0 percent to avoid division by zero.
        var collectionChange = result.NewCollectionValue - result.PreviousCollectionValue;
        var collectionChangePercent = result.PreviousCollectionValue > 0
            ? (collectionChange / result.PreviousCollectionValue) * 100
            : 0m;

        _logger.LogInformation(
            "Completed valuations for {OrgName}: {Processed} items ({Valued} valued, {Skipped} skipped). " +
            "Collection value: ${Previous:N2} → ${New:N2} ({Change:+0.0;-0.0}%)",
            organizationName, result.ItemsProcessed, result.ItemsValued, result.ItemsSkipped,
            result.PreviousCollectionValue, result.NewCollectionValue, collectionChangePercent);

        return result;
    }

    /// <summary>
    /// Sends the per-organization summary after the summary entry has already been recorded. Its
    /// own catch keeps a mail failure from reaching the organization catch, so it never adds to
    /// Errors.
    /// </summary>
    private async Task SendOrganizationValuationEmailAsync(
        Domain.Entities.Organization organization,
        OrganizationValuationResult orgResult,
        CancellationToken cancellationToken)
    {
        try
        {
            // Get organization contact email
            var orgEmail = organization.Email;
            // Only null or empty addresses are skipped here.
            if (string.IsNullOrEmpty(orgEmail))
            {
                _logger.LogDebug("No email configured for organization {OrgId}, skipping valuation summary email",
                    organization.Id);
                return;
            }

            // Skip if no items were valued (nothing to report)
            if (orgResult.ItemsValued == 0)
            {
                _logger.LogDebug("No items valued for organization {OrgId}, skipping valuation summary email",
                    organization.Id);
                return;
            }

            // Same formula and zero guard as the log in ProcessOrganizationValuationsAsync, so the
            // email and the log report the same percentage.
            var portfolioChange = orgResult.NewCollectionValue - orgResult.PreviousCollectionValue;
            var portfolioChangePercent = orgResult.PreviousCollectionValue > 0
                ? (portfolioChange / orgResult.PreviousCollectionValue) * 100
                : 0m;

            // The send time in UTC is passed as the valuation date.
            await _emailService.SendValuationSummaryEmailAsync(
                orgEmail,
                organization.Name,
                orgResult.ItemsValued,
                orgResult.ItemsSkipped,
                orgResult.Errors,
                orgResult.PreviousCollectionValue,
                orgResult.NewCollectionValue,
                portfolioChange,
                portfolioChangePercent,
                DateTime.UtcNow,
                cancellationToken);

            _logger.LogInformation("Sent valuation summary email to {Email} for organization {OrgId}",
                orgEmail, organization.Id);
        }
        catch (Exception ex)
        {
            // Logged as a warning only; the organization's counts and summary stay in the result.
            _logger.LogWarning(ex, "Failed to send valuation summary email for organization {OrgId}",
                organization.Id);
        }
    }

    /// <summary>
    /// Result data for a single organization's valuation processing.
    /// </summary>
    private class OrganizationValuationResult
    {
        /// <summary>
        /// Set once to the number of due items loaded.
        /// </summary>
        public int ItemsProcessed { get; set; }
        public int ItemsValued { get; set; }
        public int ItemsSkipped { get; set; }
        /// <summary>
        /// Counts item-level exceptions only; organization-level failures are counted by the
        /// caller.
        /// </summary>
        public int Errors { get; set; }
        /// <summary>
        /// Sum of due items' values before this run, with null treated as 0.
        /// </summary>
        public decimal PreviousCollectionValue { get; set; }
        /// <summary>
        /// Sum of new values for valued items plus old values for skipped ones. Items that threw
        /// add nothing.
        /// </summary>
        public decimal NewCollectionValue { get; set; }
        /// <summary>
        /// Equals ItemsValued, since each valued item adds exactly one history record.
        /// </summary>
        public int ValuationHistoryRecordsCreated { get; set; }
    }
}
