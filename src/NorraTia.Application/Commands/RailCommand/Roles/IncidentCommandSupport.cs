using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Commands.RailCommand.Roles;

/// <summary>
/// Shared loading and ownership check for the incident command handlers.
/// </summary>
internal static class IncidentCommandSupport
{
    /// <summary>
    /// Loads an incident scoped to the current tenant. Returns the entity or an error string.
    /// Ignores the tenant query filter so a cross-tenant id yields a clear authorization error
    /// rather than a silent miss, and also confirms ownership explicitly.
    /// </summary>
    public static async Task<(TrainmasterIncident? incident, string? error)> LoadOwnedAsync(
        IApplicationDbContext context,
        ITenantService tenantService,
        Guid incidentId,
        CancellationToken cancellationToken)
    {
        var tenantId = tenantService.GetCurrentTenantId();
        if (tenantId == Guid.Empty)
            return (null, "No active tenant.");

        // Soft-deleted rows are excluded by hand because IgnoreQueryFilters drops every filter,
        // not just the tenant one.
        var incident = await context.TrainmasterIncidents
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(i => i.Id == incidentId && i.DeletedAt == null, cancellationToken);

        if (incident is null)
            return (null, $"Incident {incidentId} not found.");
        // Ownership must be checked here; with the filters off, the query alone would return
        // another organization's incident.
        if (incident.OrganizationId != tenantId)
            return (null, "Not authorized: incident belongs to another organization.");

        return (incident, null);
    }
}
