/*
 * Gets or creates the OrgSystem rule override session for an organization. It looks for a
 * non-soft-deleted OrgSystem session for that organization and returns the first match. Otherwise
 * it builds one through the entity factory, adds it and saves at once. Repeated calls for the same
 * organization therefore return the stored row rather than a new one.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Services.Rules;

public sealed class OrgSystemRuleSessionProvisioner : IOrgSystemRuleSessionProvisioner
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<OrgSystemRuleSessionProvisioner> _logger;

    public OrgSystemRuleSessionProvisioner(IApplicationDbContext db, ILogger<OrgSystemRuleSessionProvisioner> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<RuleOverrideSession> ProvisionAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Guid.Empty is rejected before any database work, so nothing is queried or saved for it.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        // Idempotency: if a non-soft-deleted OrgSystem session already exists, return it.
        // Global query filters are bypassed explicitly.
        var existing = await _db.RuleOverrideSessions
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s =>
                s.OrganizationId == organizationId &&
                s.SessionType == RuleOverrideSessionType.OrgSystem &&
                s.DeletedAt == null,
                ct);

        if (existing is not null)
        {
            _logger.LogDebug(
                "Org {OrgId} already has OrgSystem rule session {SessionId}; skipping provision",
                organizationId, existing.Id);
            return existing;
        }

        var session = RuleOverrideSession.CreateOrgSystem(organizationId);
        _db.RuleOverrideSessions.Add(session);
        // Saving here, rather than leaving it to the caller, means the returned session already
        // has its row in the database.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Provisioned OrgSystem rule session {SessionId} for org {OrgId}",
            session.Id, organizationId);

        return session;
    }
}
