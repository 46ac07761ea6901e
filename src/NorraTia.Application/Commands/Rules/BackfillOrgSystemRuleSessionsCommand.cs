using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Rules;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

// ============================================================================
// On-demand backfill that ensures every Organization has an OrgSystem
// RuleOverrideSession.
//
// Safe to re-run. Skips orgs already provisioned; logs counts for ops
// visibility. A provisioning failure for one org is counted as an error and
// the backfill continues with the remaining orgs.
// ============================================================================

namespace NorraTia.Application.Commands.Rules;

public record BackfillOrgSystemRuleSessionsCommand : ICommand<BackfillOrgSystemRuleSessionsResult>
{
    /// <summary>If null, backfills every org. If set, only the targeted org.</summary>
    public Guid? OrganizationId { get; init; }
}

/// <summary>
/// Counts are only filled on a completed run; when the whole backfill aborts they stay zero and
/// only Success and ErrorMessage carry information.
/// </summary>
public record BackfillOrgSystemRuleSessionsResult
{
    public bool Success { get; init; }
    public int OrgsScanned { get; init; }
    public int SessionsProvisioned { get; init; }
    /// <summary>
    /// AlreadyExisted plus SessionsProvisioned plus Errors always equals OrgsScanned on a completed
    /// run.
    /// </summary>
    public int AlreadyExisted { get; init; }
    public int Errors { get; init; }
    public string? ErrorMessage { get; init; }
}

public class BackfillOrgSystemRuleSessionsCommandHandler
    : ICommandHandler<BackfillOrgSystemRuleSessionsCommand, BackfillOrgSystemRuleSessionsResult>
{
    private readonly IApplicationDbContext _db;
    private readonly IOrgSystemRuleSessionProvisioner _provisioner;
    private readonly ILogger<BackfillOrgSystemRuleSessionsCommandHandler> _logger;

    public BackfillOrgSystemRuleSessionsCommandHandler(
        IApplicationDbContext db,
        IOrgSystemRuleSessionProvisioner provisioner,
        ILogger<BackfillOrgSystemRuleSessionsCommandHandler> logger)
    {
        _db = db;
        _provisioner = provisioner;
        _logger = logger;
    }

    /// <summary>
    /// Never throws for failures inside the run: any exception outside the per-org loop becomes a
    /// result with Success false and the exception message.
    /// </summary>
    public async Task<BackfillOrgSystemRuleSessionsResult> HandleAsync(
        BackfillOrgSystemRuleSessionsCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Pre-compute the set of orgs that already have an OrgSystem session
            // so per-org provisioning is O(1) lookups instead of N round trips.
            var sessionsQuery = _db.RuleOverrideSessions
                .IgnoreQueryFilters()
                .Where(s => s.SessionType == RuleOverrideSessionType.OrgSystem
                            && s.DeletedAt == null);

            // The same org filter is applied to both queries, so a scoped run neither loads other
            // orgs' sessions nor scans other orgs.
            if (command.OrganizationId.HasValue)
            {
                // Copied into a local so the query captures a plain Guid rather than the nullable
                // property.
                var scoped = command.OrganizationId.Value;
                sessionsQuery = sessionsQuery.Where(s => s.OrganizationId == scoped);
            }

            var existingOrgIds = await sessionsQuery
                .Select(s => s.OrganizationId)
                .ToListAsync(cancellationToken);
            // An org with several live OrgSystem sessions appears once in the set, so duplicates
            // don't affect the counts.
            var existingOrgIdSet = existingOrgIds.ToHashSet();

            var orgsQuery = _db.Organizations
                .IgnoreQueryFilters()
                .Where(o => o.DeletedAt == null);

            if (command.OrganizationId.HasValue)
            {
                var scoped = command.OrganizationId.Value;
                orgsQuery = orgsQuery.Where(o => o.Id == scoped);
            }

            // Deleted orgs are excluded here, so they are never provisioned even if they lack a
            // session.
            var orgIds = await orgsQuery
                .Select(o => o.Id)
                .ToListAsync(cancellationToken);

            // Drop the org-not-in-DB edge case: if the caller passed an id that
            // doesn't exist, orgIds will be empty and counts come back zero.

            int provisioned = 0;
            int alreadyExisted = 0;
            int errors = 0;

            foreach (var orgId in orgIds)
            {
                // The set is taken once before the loop, so a session created concurrently after
                // that point is not seen here and the org goes to the provisioner.
                if (existingOrgIdSet.Contains(orgId))
                {
                    alreadyExisted++;
                    continue;
                }

                try
                {
                    // Sessions are provisioned one org at a time in sequence; a run over N missing
                    // orgs makes N provisioner calls.
                    await _provisioner.ProvisionAsync(orgId, cancellationToken);
                    provisioned++;
                }
                catch (Exception ex)
                {
                    // Cancellation raised inside the provisioner is caught here too and counted as
                    // an error, so the loop moves on to the next org.
                    errors++;
                    // Don't abort the whole backfill on a single-org failure —
                    // log and keep going, so one bad row doesn't block the rest.
                    _logger.LogWarning(
                        ex,
                        "Failed to provision OrgSystem rule session for org {OrgId} during backfill",
                        orgId);
                }
            }

            _logger.LogInformation(
                "Backfill complete: scanned={Scanned} provisioned={Provisioned} alreadyExisted={Existing} errors={Errors}",
                orgIds.Count, provisioned, alreadyExisted, errors);

            // Example: 10 orgs scanned, 7 existing, 2 provisioned, 1 failed gives Success false
            // and ErrorMessage "1 provisioning errors — see logs".
            return new BackfillOrgSystemRuleSessionsResult
            {
                Success = errors == 0,
                OrgsScanned = orgIds.Count,
                SessionsProvisioned = provisioned,
                AlreadyExisted = alreadyExisted,
                Errors = errors,
                ErrorMessage = errors == 0 ? null : $"{errors} provisioning errors — see logs",
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backfill aborted");
            return new BackfillOrgSystemRuleSessionsResult
            {
                Success = false,
                ErrorMessage = ex.Message,
            };
        }
    }
}
