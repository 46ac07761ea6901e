/*
 * Builds the COO division panel from carrier service-quality records and carrier names that are
 * visible to the tenant and not soft-deleted. Quality rows load first, and when there are none the
 * carrier query is skipped. Each carrier keeps its record with the latest window end. The busiest
 * carriers by capacity utilization come first, cut to maxDivisions, and each is labelled by
 * ClassifyState.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

// Loads the per-division mini-panel rows from the latest quality record per carrier,
// joined to the carrier's name and classified green/warn/alert.
internal static class CooDivisionReader
{
    public static async Task<IReadOnlyList<CooDivisionCellDto>> LoadAsync(
        IApplicationDbContext context, Guid? organizationId, int maxDivisions, CancellationToken cancellationToken)
    {
        var qualities = await context.CarrierServiceQualities
            .AsNoTracking()
            .VisibleToTenant(organizationId)
            .Where(q => q.DeletedAt == null)
            .Select(q => new
            {
                q.CarrierId, q.OnTimePercent, q.CapacityUtilization,
                q.CustomerSatisfactionScore, q.WindowEndSimDate,
            })
            .ToListAsync(cancellationToken);

        if (qualities.Count == 0)
        {
            return Array.Empty<CooDivisionCellDto>();
        }

        var carriers = await context.Carriers
            .AsNoTracking()
            .VisibleToTenant(organizationId)
            .Where(c => c.DeletedAt == null)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(cancellationToken);

        // Grouping before ToDictionary keeps duplicate carrier ids from throwing; the first name
        // seen wins.
        var nameById = carriers.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);

        // Both sorts are stable, so equal window ends or equal utilization keep load order. A
        // carrier with no loaded name shows as "Division". A maxDivisions of zero or less yields
        // an empty list.
        return qualities
            .GroupBy(q => q.CarrierId)
            .Select(g => g.OrderByDescending(q => q.WindowEndSimDate).First())
            .OrderByDescending(q => q.CapacityUtilization)
            .Take(maxDivisions)
            .Select(q => new CooDivisionCellDto(
                nameById.TryGetValue(q.CarrierId, out var name) ? name : "Division",
                Math.Round(q.OnTimePercent, 1),
                (int)Math.Round(q.CapacityUtilization),
                ClassifyState(q.OnTimePercent, q.CapacityUtilization)))
            .ToList();
    }

    // Risk bands at the division level: an at-risk OTP or a saturated fleet is
    // Alert; a soft band on either metric is Warn; otherwise Green.
    internal static CooDivisionState ClassifyState(decimal onTimePercent, decimal capacityUtilization)
    {
        // The Alert test must run first because the Warn bands contain it. For example, 85% OTP
        // with 96% utilization is Alert, not Warn. Exactly 80% OTP or 95% utilization falls
        // through to the Warn check.
        if (onTimePercent < 80m || capacityUtilization > 95m)
        {
            return CooDivisionState.Alert;
        }

        if (onTimePercent < 90m || capacityUtilization > 85m)
        {
            return CooDivisionState.Warn;
        }

        return CooDivisionState.Green;
    }
}
