/*
 * Purges organizations whose deletion grace period has passed. HandleAsync loads the matching
 * organizations with query filters bypassed, then runs ProcessOrganizationDeletionAsync for each
 * one in turn and tallies successes, failures and error messages into a single result. Each
 * organization goes through ordered phases on one shared database context: blob cleanup, leaf and
 * mid-tier rows, core data, social and billing anonymization, then identity removal.
 * DeleteLeafEntitiesAsync stages child rows before their parents and commits them with one
 * SaveChangesAsync. A failed organization's staged changes are discarded before the next
 * organization starts, so later saves do not flush them.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

/// <summary>
/// Processes account deletions after the grace period expires.
/// Cancels Stripe subscription, deletes org data, anonymizes user financial records,
/// and removes login access. Financial records are preserved for audit compliance.
///
/// Cascade order:
///   Blob storage delete
///   -> Leaf entities (filtered by OrganizationId)
///     -> Mid-tier entities
///       -> Core data (InspectionRecords, EquipmentItems)
///         -> Social data (filtered by UserId)
///           -> Billing data (anonymize PII, preserve financial fields)
///             -> User identity (delete ApplicationUser + UserOrganization)
/// </summary>
public partial class ProcessAccountDeletionsCommandHandler
    : ICommandHandler<ProcessAccountDeletionsCommand, ProcessAccountDeletionsResult>
{
    /// <summary>
    /// One context instance serves every phase of every organization in the batch, so anything left
    /// tracked after a failure would be saved by the next organization's SaveChangesAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly IStorageAdminService _storageAdminService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<ProcessAccountDeletionsCommandHandler> _logger;

    public ProcessAccountDeletionsCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        IStorageAdminService storageAdminService,
        UserManager<ApplicationUser> userManager,
        ILogger<ProcessAccountDeletionsCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _storageAdminService = storageAdminService;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Never throws for an ordinary exception. Per-organization failures are caught inside the
    /// loop, and anything else, such as the initial query failing, is caught by the outer handler.
    /// Both kinds are reported through the returned result.
    /// </summary>
    public async Task<ProcessAccountDeletionsResult> HandleAsync(
        ProcessAccountDeletionsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Success starts true so that an empty batch, which returns early with zero counts,
        // reports success.
        var result = new ProcessAccountDeletionsResult { Success = true };

        try
        {
            // Find organizations ready for deletion:
            // AccountStatus = PendingDeletion (4) AND GracePeriodEndDate < now
            var orgsToDelete = await _context.Organizations
                .IgnoreQueryFilters()
                .Where(o => o.AccountStatus == AccountStatus.PendingDeletion
                    && o.GracePeriodEndDate != null
                    && o.GracePeriodEndDate < DateTime.UtcNow
                    && o.DeletedAt == null)
                .ToListAsync(cancellationToken);

            if (orgsToDelete.Count == 0)
            {
                _logger.LogInformation("No expired account deletions to process");
                return result;
            }

            _logger.LogWarning("Processing {Count} expired account deletions", orgsToDelete.Count);

            foreach (var org in orgsToDelete)
            {
                // Each organization gets its own try/catch so one failure is counted and logged
                // while the rest of the batch still runs. Changes staged in the shared context
                // before the throw are discarded here, so a later SaveChangesAsync for another
                // organization does not flush them.
                try
                {
                    // Organizations are processed one after another on the shared context.
                    // AccountsProcessed is only incremented after every phase has completed
                    // without throwing.
                    await ProcessOrganizationDeletionAsync(org, cancellationToken);
                    result.AccountsProcessed++;

                    _logger.LogWarning(
                        "Successfully deleted account for organization {OrgId} ({OrgName})",
                        org.Id, org.Name);
                }
                catch (Exception ex)
                {
                    _context.DiscardPendingChanges();
                    result.AccountsFailed++;
                    var error = $"Failed to delete organization {org.Id} ({org.Name}): {ex.Message}";
                    result.Errors.Add(error);
                    _logger.LogError(ex,
                        "Failed to process account deletion for organization {OrgId} ({OrgName})",
                        org.Id, org.Name);
                }
            }

            // A batch counts as successful if at least one organization was deleted. For example,
            // 3 processed and 1 failed gives Success = true, while 0 processed and 2 failed gives
            // false. With no failures the initial true stands.
            if (result.AccountsFailed > 0)
            {
                result.Success = result.AccountsProcessed > 0;
            }

            _logger.LogWarning(
                "Account deletion batch complete: {Processed} processed, {Failed} failed",
                result.AccountsProcessed, result.AccountsFailed);

            return result;
        }
        catch (Exception ex)
        {
            // Reached only for errors outside the per-organization try, such as the loading query.
            // Counts gathered so far are kept in the returned result.
            _logger.LogError(ex, "Fatal error in account deletion batch processing");
            result.Success = false;
            result.Errors.Add("Fatal error: " + ex.Message);
            return result;
        }
    }

    #region Private Methods

    /// <summary>
    /// Full cascade deletion for a single organization.
    /// </summary>
    private async Task ProcessOrganizationDeletionAsync(
        Organization org,
        CancellationToken cancellationToken)
    {
        // When userId is null, every phase except the social one still runs, and the null is
        // passed on to the leaf, billing and identity phases.
        var orgId = org.Id;
        var userId = org.HomeOrganizationUserId;

        if (userId == null)
        {
            _logger.LogWarning(
                "Organization {OrgId} has no HomeOrganizationUserId — skipping user-level cleanup",
                orgId);
        }

        _logger.LogWarning(
            "Beginning cascade deletion for organization {OrgId} (User: {UserId})",
            orgId, userId);

        // Phase 1: Blob storage cleanup (before any DB deletes)
        await DeleteOrganizationBlobsAsync(orgId, cancellationToken);

        // Phase 2: Leaf entities + mid-tier entities
        await DeleteLeafEntitiesAsync(orgId, userId, cancellationToken);

        // Phase 3: Core data (InspectionRecords, EquipmentItems)
        await DeleteCoreDataAsync(orgId, cancellationToken);

        // Phase 4: Social data (filtered by UserId — may span multiple orgs)
        if (userId.HasValue)
        {
            // Social data is keyed by user rather than organization, so it can only be handled
            // when the home user is known.
            await AnonymizeSocialDataAsync(orgId, userId.Value, cancellationToken);
        }

        // Phase 5: Billing data (anonymize PII, preserve financial fields)
        await AnonymizeBillingDataAsync(org, userId, cancellationToken);

        // Phase 6: User identity (delete ApplicationUser + UserOrganization)
        await DeleteUserIdentityAsync(org, userId, cancellationToken);
    }

    /// <summary>
    /// Delete leaf entities (no FK dependents) and mid-tier entities filtered by OrganizationId.
    /// </summary>
    private async Task DeleteLeafEntitiesAsync(Guid orgId, Guid? userId, CancellationToken cancellationToken)
    {
        // Every query below uses IgnoreQueryFilters so that rows hidden by global filters are also
        // caught. RemoveRange only marks entities in the change tracker, and nothing reaches the
        // database until the single SaveChangesAsync at the end of this method.
        _logger.LogInformation("Phase 2: Deleting leaf entities for org {OrgId}", orgId);

        // --- Leaf entities ---

        // QrScans for this org's QR codes
        var qrScans = await _context.QrScans
            .IgnoreQueryFilters()
            .Where(s => s.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Scans are removed in the same batch as their QR codes. Because both are filtered by
        // OrganizationId, children and parents go together.
        _context.QrScans.RemoveRange(qrScans);

        // QrCodes
        var qrCodes = await _context.QrCodes
            .IgnoreQueryFilters()
            .Where(q => q.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.QrCodes.RemoveRange(qrCodes);

        // ValuationHistory
        var valuationHistories = await _context.ValuationHistories
            .IgnoreQueryFilters()
            .Where(vh => vh.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.ValuationHistories.RemoveRange(valuationHistories);

        // LoanPayment (new entity — use Set<T>() since interface may not have it yet)
        try
        {
            // Any exception from querying or staging loan payments is logged as a warning and the
            // phase continues. Removals already staged above stay in the tracker and are still
            // saved.
            var loanPayments = await _context.Set<LoanPayment>()
                .IgnoreQueryFilters()
                .Where(lp => lp.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.Set<LoanPayment>().RemoveRange(loanPayments);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "LoanPayments DbSet not available — skipping loan payment cleanup for org {OrgId}", orgId);
        }

        // LoanFee + LoanPurchase (children of EquipmentLoan) — via loan IDs
        var equipmentLoanIds = await _context.EquipmentLoans
            .IgnoreQueryFilters()
            .Where(el => el.OrganizationId == orgId)
            .Select(el => el.Id)
            .ToListAsync(cancellationToken);

        // An empty ID list skips the child queries entirely, so no Contains over an empty list is
        // sent.
        if (equipmentLoanIds.Count > 0)
        {
            var loanFees = await _context.LoanFees
                .IgnoreQueryFilters()
                .Where(lf => equipmentLoanIds.Contains(lf.LoanId))
                .ToListAsync(cancellationToken);
            _context.LoanFees.RemoveRange(loanFees);

            var loanPurchases = await _context.LoanPurchases
                .IgnoreQueryFilters()
                .Where(lp => equipmentLoanIds.Contains(lp.LoanId))
                .ToListAsync(cancellationToken);
            _context.LoanPurchases.RemoveRange(loanPurchases);
        }

        // LoanWaitlist
        var loanWaitlists = await _context.LoanWaitlists
            .IgnoreQueryFilters()
            .Where(lw => lw.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.LoanWaitlists.RemoveRange(loanWaitlists);

        // WishlistItemPrice + WishlistItem (children before parent — via wishlist IDs)
        var wishlistIds = await _context.Wishlists
            .IgnoreQueryFilters()
            .Where(w => w.OrganizationId == orgId)
            .Select(w => w.Id)
            .ToListAsync(cancellationToken);

        if (wishlistIds.Count > 0)
        {
            // Item IDs are collected first because prices reference items by WishlistItemId. Items
            // with a null WishlistId are excluded, so they are never matched to this organization.
            var wishlistItemIds = await _context.WishlistItems
                .IgnoreQueryFilters()
                .Where(wi => wi.WishlistId.HasValue && wishlistIds.Contains(wi.WishlistId.Value))
                .Select(wi => wi.Id)
                .ToListAsync(cancellationToken);

            if (wishlistItemIds.Count > 0)
            {
                var wishlistItemPrices = await _context.WishlistItemPrices
                    .IgnoreQueryFilters()
                    .Where(wip => wishlistItemIds.Contains(wip.WishlistItemId))
                    .ToListAsync(cancellationToken);
                _context.WishlistItemPrices.RemoveRange(wishlistItemPrices);
            }

            // The same filter is queried again, this time loading full entities so they can be
            // tracked for removal. Prices and items are then committed in the same save.
            var wishlistItems = await _context.WishlistItems
                .IgnoreQueryFilters()
                .Where(wi => wi.WishlistId.HasValue && wishlistIds.Contains(wi.WishlistId.Value))
                .ToListAsync(cancellationToken);
            _context.WishlistItems.RemoveRange(wishlistItems);
        }

        // MarketplaceOffer (child of MarketplaceListing — via listing IDs)
        var listingIds = await _context.MarketplaceListings
            .IgnoreQueryFilters()
            .Where(ml => ml.OrganizationId == orgId)
            .Select(ml => ml.Id)
            .ToListAsync(cancellationToken);

        if (listingIds.Count > 0)
        {
            // Only offers on this organization's listings are removed here, and the listings
            // themselves are left for a later phase.
            var offers = await _context.MarketplaceOffers
                .IgnoreQueryFilters()
                .Where(mo => listingIds.Contains(mo.ListingId))
                .ToListAsync(cancellationToken);
            _context.MarketplaceOffers.RemoveRange(offers);
        }

        // TransferRequest — soft-delete
        var transferRequests = await _context.TransferRequests
            .IgnoreQueryFilters()
            .Where(tr => tr.OrganizationId == orgId && tr.DeletedAt == null)
            .ToListAsync(cancellationToken);
        // Transfer requests are soft-deleted by stamping DeletedAt and DeletedBy instead of being
        // removed. Rows already soft-deleted are excluded by the query and keep their original
        // stamp.
        foreach (var tr in transferRequests)
        {
            // DateTime.UtcNow is read per row, so the timestamps in one batch can differ slightly.
            tr.DeletedAt = DateTime.UtcNow;
            tr.DeletedBy = "system:account-deletion";
        }

        // SavedSearch (new entity — use Set<T>())
        try
        {
            // Handled like loan payments: a failure here is logged and skipped, without undoing
            // the staged removals.
            var savedSearches = await _context.Set<SavedSearch>()
                .IgnoreQueryFilters()
                .Where(ss => ss.OrganizationId == orgId)
                .ToListAsync(cancellationToken);
            _context.Set<SavedSearch>().RemoveRange(savedSearches);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SavedSearches DbSet not available — skipping for org {OrgId}", orgId);
        }

        // DailyUsageSnapshot
        var dailySnapshots = await _context.DailyUsageSnapshots
            .IgnoreQueryFilters()
            .Where(d => d.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.DailyUsageSnapshots.RemoveRange(dailySnapshots);

        // VisionAnalysisLog
        var visionAnalysisLogs = await _context.VisionAnalysisLogs
            .IgnoreQueryFilters()
            .Where(v => v.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.VisionAnalysisLogs.RemoveRange(visionAnalysisLogs);

        // Achievement
        var achievements = await _context.Achievements
            .IgnoreQueryFilters()
            .Where(a => a.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.Achievements.RemoveRange(achievements);

        // Commits every removal and soft-delete staged in this phase in a single call. If it
        // throws, the exception reaches HandleAsync, which discards the staged changes and counts
        // the organization as failed.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Phase 2 complete for org {OrgId}", orgId);
    }

    #endregion
}
