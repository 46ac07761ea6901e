using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Phase-1 implementation of <see cref="ITrainIdentityResolver"/>.
///
/// Transponder addresses are NOT globally unique in the wild — the same 16-bit
/// address can legitimately appear on multiple units (warehouse buffers,
/// reused consist numbers, historical fleet carryovers). All path-side lookups
/// additionally filter by the active <see cref="NorraTia.Domain.Entities.RailCommand.Layout"/>
/// id so a unit that's parked in a different layout cannot be silently matched
/// to a train that happens to share its address.
///
/// Multi-tenant callers always pass an organization id. The resolver itself
/// adds the <c>OrganizationId == organizationId</c> predicate explicitly and
/// also bypasses the EF tenant query filter so background/system callers —
/// including ones running without an HTTP request (Signal-K webhook ingest
/// runs under anonymous-allow with no tenant context) — are not silently
/// scoped to an empty tenant.
///
/// Resolution semantics by candidate count (after layout filter):
///   0 candidates  → Unknown
///   1 candidate   → Resolved(rollingStockId, trainId), or Unassigned when no
///                   train in the layout holds it
///   N candidates  → if exactly one candidate is assigned to a train, Resolved
///                   with an information log identifying the address and layout.
///                   Otherwise Ambiguous (with a warning log).
/// </summary>
public sealed class TrainIdentityResolver : ITrainIdentityResolver
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TrainIdentityResolver> _logger;

    public TrainIdentityResolver(
        IApplicationDbContext context,
        ILogger<TrainIdentityResolver> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns Unknown, Resolved, Unassigned or Ambiguous and never throws for an unmatched
    /// address; only cancellation or database errors escape.
    /// </summary>
    public async Task<TrainIdentityResolution> ResolveAsync(
        Guid organizationId,
        Guid layoutId,
        int detectionAddress,
        string? detectionSystem = null,
        CancellationToken cancellationToken = default)
    {
        // An empty organization or layout id would turn the explicit predicates below into filters
        // on Guid.Empty, and the tenant query filter is bypassed, so these short-circuit to
        // Unknown before any query runs.
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
            return TrainIdentityResolution.Unknown;

        // Step 1: decoders matching the address + active in this org.
        // Prefer the explicit detectionSystem when supplied; otherwise fall
        // back to a wildcard so detectors that already emit a system string
        // and callers that don't both work.
        //
        // We bypass the EF tenant query filter so this code path works under
        // webhook ingest (anonymous-allow, no tenant context). The explicit
        // OrganizationId == organizationId predicate is always present and
        // preserves the tenant boundary.
        var candidateRollingStockIds = await _context.RollingStockDecoders
            .IgnoreQueryFilters()
            .Join(
                _context.RollingStocks.IgnoreQueryFilters(),
                d => d.RollingStockId,
                rs => rs.Id,
                (d, rs) => new { d, rs })
            .Where(x =>
                x.d.OrganizationId == organizationId
                && x.d.DeletedAt == null
                && x.d.TransponderAddress == detectionAddress
                && (detectionSystem == null || x.d.DetectionSystem == detectionSystem)
                && x.rs.OrganizationId == organizationId
                && x.rs.DeletedAt == null)
            .Select(x => x.d.RollingStockId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // No active decoder on an active unit in this organization carries the address (for the
        // given system, if one was passed), so the train query is skipped.
        if (candidateRollingStockIds.Count == 0)
            return TrainIdentityResolution.Unknown;

        // Step 2: which of those (if any) is currently a member of an active
        // Train in this org + this Layout. Joining through TrainConsist on
        // RollingStockId gives us the (rollingStockId, trainId) pair we need
        // for the Resolved shape.
        var inActiveLayout = await _context.TrainConsists
            .IgnoreQueryFilters()
            .Join(
                _context.Trains.IgnoreQueryFilters(),
                tc => tc.TrainId,
                t => t.Id,
                (tc, t) => new { tc, t })
            .Where(x =>
                candidateRollingStockIds.Contains(x.tc.RollingStockId)
                && x.tc.DeletedAt == null
                && x.t.OrganizationId == organizationId
                && x.t.LayoutId == layoutId
                && x.t.DeletedAt == null)
            .Select(x => new { x.tc.RollingStockId, TrainId = x.t.Id })
            .Distinct()
            .ToListAsync(cancellationToken);

        // Count is over distinct (rolling stock, train) pairs, not units, so a single unit listed
        // in two trains of this layout lands in the Ambiguous branch below rather than here.
        if (inActiveLayout.Count == 1)
        {
            var match = inActiveLayout[0];
            // A shared address is still resolved when only one pair matched in this layout; the
            // information log keeps the choice traceable when several units in the organization
            // carry the address.
            if (candidateRollingStockIds.Count > 1)
            {
                _logger.LogInformation(
                    "Transponder address {Address} ({DetectionSystem}) is shared by {Count} units in org {OrgId}; " +
                    "resolved to the one assigned in layout {LayoutId} (rolling stock {RollingStockId}, train {TrainId}).",
                    detectionAddress, detectionSystem ?? "any", candidateRollingStockIds.Count,
                    organizationId, layoutId, match.RollingStockId, match.TrainId);
            }
            // The rolling stock and train ids both come from the same consist row, so they always
            // belong together.
            return TrainIdentityResolution.Resolved(match.RollingStockId, match.TrainId);
        }

        // Two or more pairs, e.g. units A and B both in trains, or A in trains T1 and T2, give
        // Count 2; no pair is preferred, so nothing is returned as Resolved.
        if (inActiveLayout.Count > 1)
        {
            _logger.LogWarning(
                "Ambiguous train-identity resolution for transponder address {Address} ({DetectionSystem}) in org {OrgId} layout {LayoutId}: " +
                "{Count} train assignments matched. Refusing to pick.",
                detectionAddress, detectionSystem ?? "any", organizationId, layoutId, inActiveLayout.Count);
            // Ambiguous carries no ids, so the caller cannot act on any one of the matched units.
            return TrainIdentityResolution.Ambiguous;
        }

        // No train assignment in this layout. If exactly one candidate exists
        // in the org, surface it as Unassigned — the caller decides whether
        // that warrants a "create on demand" path (the rolling stock is real
        // and recognized; only the consist-mapping is missing).
        if (candidateRollingStockIds.Count == 1)
            return TrainIdentityResolution.Unassigned(candidateRollingStockIds[0]);

        // Reached only with two or more candidates and no pair in this layout, e.g. three
        // unassigned units on one address; naming one would be a guess, so the count is logged
        // instead.
        _logger.LogWarning(
            "Ambiguous train-identity resolution for transponder address {Address} ({DetectionSystem}) in org {OrgId} layout {LayoutId}: " +
            "{Count} unassigned units share the address. Refusing to pick.",
            detectionAddress, detectionSystem ?? "any", organizationId, layoutId,
            candidateRollingStockIds.Count);
        // With zero pairs and more than one candidate, this is the only remaining outcome.
        return TrainIdentityResolution.Ambiguous;
    }
}
