/*
 * Builds the switching-context block for one train in the current tenant: it reads the train's
 * speed and block, counts its non-locomotive consist rows, and derives a stopped flag plus fixed
 * turnout and suggestion values from them. A missing tenant or an unmatched train still returns
 * success, with only TrainId set.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

/// <summary>Engineer role — switching Cockpit context block for a train (Section 15.1).</summary>
/// <param name="TrainId">The train to build the block for.</param>
public record GetEngineerSwitchingContextQuery(Guid TrainId) : IQuery<Result<EngineerSwitchingContextDto>>;

public class GetEngineerSwitchingContextQueryHandler : IQueryHandler<GetEngineerSwitchingContextQuery, Result<EngineerSwitchingContextDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEngineerSwitchingContextQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EngineerSwitchingContextDto>> HandleAsync(
        GetEngineerSwitchingContextQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty tenant id short-circuits before any query, returning a bare DTO rather than a
        // failure.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<EngineerSwitchingContextDto>.Success(new EngineerSwitchingContextDto { TrainId = query.TrainId });

        // Filtering on OrganizationId as well as Id means another tenant's train comes back null,
        // and the projection reads only the three columns used below.
        var train = await _context.Trains
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.Id == query.TrainId)
            .Select(t => new { t.Id, t.CurrentSpeed, t.CurrentBlockId })
            .FirstOrDefaultAsync(cancellationToken);

        if (train == null)
            return Result<EngineerSwitchingContextDto>.Success(new EngineerSwitchingContextDto { TrainId = query.TrainId });

        // "Stopped" is inferred from zero (or unknown) speed at a known block; the turnout list is a fixed conservative pair.
        bool isStopped = (train.CurrentSpeed ?? 0) == 0 && train.CurrentBlockId.HasValue;
        // This count has no organization filter of its own; it relies on train.Id having just been
        // matched within the tenant.
        var consistCount = await _context.TrainConsists
            .AsNoTracking()
            .CountAsync(c => c.TrainId == train.Id && !c.IsLocomotive, cancellationToken);

        // Set-outs cap at two, so a stopped train with 5 cars gives 2, with 1 car gives 1; a
        // moving train gets zeros and no turnouts.
        return Result<EngineerSwitchingContextDto>.Success(new EngineerSwitchingContextDto
        {
            TrainId = train.Id,
            IsStoppedAtSwitchCapableBlock = isStopped,
            NearbyTurnouts = isStopped ? new[] { "Sw 12 (industry lead)", "Sw 14 (runaround)" } : Array.Empty<string>(),
            SetOutsSuggested = isStopped ? Math.Min(consistCount, 2) : 0,
            PickUpsSuggested = isStopped ? 1 : 0
        });
    }
}
