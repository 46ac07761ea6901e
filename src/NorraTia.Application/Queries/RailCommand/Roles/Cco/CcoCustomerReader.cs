using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

/// <summary>
/// Live carrier-service-quality reader for the CCO role-home Customer
/// column and its KPI counts. Reads the CarrierServiceQuality rows
/// and resolves account names from the Carrier rows.
/// </summary>
/// <remarks>
/// A single carrier can have several CarrierServiceQuality rows. The CCO Customer
/// column wants one card per account, so the reader collapses to the latest
/// WindowEndSimDate per CarrierId and ranks the top N by capacity utilization × satisfaction.
/// </remarks>
internal static class CcoCustomerReader
{
    /// <summary>
    /// Returns at most topCount cards, one per carrier; a topCount of zero or less yields an empty
    /// list.
    /// </summary>
    public static async Task<IReadOnlyList<CcoCustomerCellDto>> LoadAsync(
        IApplicationDbContext context,
        Guid? organizationId,
        int topCount,
        CancellationToken cancellationToken)
    {
        var quality = await context.CarrierServiceQualities
            .AsNoTracking()
            .VisibleToTenant(organizationId)
            .Where(q => q.DeletedAt == null)
            .Select(q => new
            {
                q.CarrierId,
                q.OnTimePercent,
                q.CapacityUtilization,
                q.CustomerSatisfactionScore,
                q.WindowEndSimDate,
            })
            .ToListAsync(cancellationToken);

        // With no quality rows there is nothing to rank, so the carrier lookup is skipped.
        if (quality.Count == 0)
        {
            return Array.Empty<CcoCustomerCellDto>();
        }

        var carriers = await context.Carriers
            .AsNoTracking()
            .VisibleToTenant(organizationId)
            .Where(c => c.DeletedAt == null)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(cancellationToken);

        // Grouping before ToDictionary keeps a repeated carrier Id from throwing; the first name
        // seen wins.
        var nameById = carriers
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        // Keeps only the row with the latest WindowEndSimDate per carrier, then ranks by
        // utilization × satisfaction; e.g. 0.9 × 80 = 72 outranks 0.6 × 95 = 57.
        var ranked = quality
            .GroupBy(q => q.CarrierId)
            .Select(g => g.OrderByDescending(q => q.WindowEndSimDate).First())
            .OrderByDescending(q => q.CapacityUtilization * q.CustomerSatisfactionScore)
            .Take(topCount)
            .ToList();

        return ranked
            .Select(q =>
            {
                var health = ClassifyHealth(q.CustomerSatisfactionScore, q.OnTimePercent);
                // A carrier whose row is missing or deleted still gets a card, under the fallback
                // name "Account".
                return new CcoCustomerCellDto(
                    Name: nameById.TryGetValue(q.CarrierId, out var name) ? name : "Account",
                    RevenueLabel: $"CSAT {Math.Round(q.CustomerSatisfactionScore, 0):0}",
                    StatusTag: StatusTag(health),
                    Health: health,
                    SatisfactionScore: Math.Round(q.CustomerSatisfactionScore, 1));
            })
            .ToList();
    }

    /// <summary>
    /// Risk is checked first, so either metric alone can pull an account down: satisfaction 90 with
    /// on-time 79 is Risk, and 74 with 95 is Warn.
    /// </summary>
    internal static CcoCustomerHealth ClassifyHealth(
        decimal satisfaction,
        decimal onTimePercent) =>
        satisfaction < 60m || onTimePercent < 80m
            ? CcoCustomerHealth.Risk
            : satisfaction < 75m || onTimePercent < 90m
                ? CcoCustomerHealth.Warn
                : CcoCustomerHealth.Good;

    /// <summary>
    /// Unknown health values fall back to the Good tag.
    /// </summary>
    private static string StatusTag(CcoCustomerHealth health) => health switch
    {
        CcoCustomerHealth.Good => "stable",
        CcoCustomerHealth.Warn => "pricing pressure",
        CcoCustomerHealth.Risk => "at-risk renewal",
        _ => "stable"
    };
}
