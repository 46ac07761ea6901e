/*
 * Returns the incident threshold table for one railroad era, choosing between tenant-specific and
 * global rows. The era code is parsed first. The rows for that era are then loaded untracked,
 * reduced per (Era, ThresholdKey) pair by a tenant-preference helper, sorted by key and mapped to
 * DTOs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// ERA-specific incident threshold table. A tenant's own override shadows the global row.
/// </summary>
public record GetIncidentThresholdsQuery : IQuery<Result<IReadOnlyList<IncidentThresholdDto>>>
{
    /// <summary>
    /// Parsed case-sensitively against RailroadEra names; an empty or unmatched value yields an
    /// empty list rather than a failure.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}

public class GetIncidentThresholdsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    : IQueryHandler<GetIncidentThresholdsQuery, Result<IReadOnlyList<IncidentThresholdDto>>>
{
    public async Task<Result<IReadOnlyList<IncidentThresholdDto>>> HandleAsync(GetIncidentThresholdsQuery query, CancellationToken cancellationToken = default)
    {
        // Read once and passed to the helper so that the current tenant's rows can be told apart
        // from global ones.
        var organizationId = tenantService.CurrentTenantId;
        if (!Enum.TryParse<RailroadEra>(query.EraCode, out var era))
        {
            return Result<IReadOnlyList<IncidentThresholdDto>>.Success([]); // no threshold table for an unknown ERA
        }

        // Tenant call: own override shadows the global row.
        var rows = (await context.IncidentThresholds.AsNoTracking()
            .Where(t => t.Era == era)
            .ToListAsync(cancellationToken))
            .PreferTenantOverGlobal(organizationId, t => (t.Era, t.ThresholdKey))
            .OrderBy(t => t.ThresholdKey);

        // IsTenantOverride is true only for rows that carry an OrganizationId; rows without one
        // are reported as global.
        return Result<IReadOnlyList<IncidentThresholdDto>>.Success(rows.Select(t => new IncidentThresholdDto
        {
            Id = t.Id,
            PublicId = t.PublicId,
            Era = t.Era.ToString(),
            ThresholdKey = t.ThresholdKey.ToString(),
            Value = t.Value,
            Notes = t.Notes,
            IsTenantOverride = t.OrganizationId.HasValue
        }).ToList());
    }
}
