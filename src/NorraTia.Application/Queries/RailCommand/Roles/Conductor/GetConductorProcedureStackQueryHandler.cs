using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

/// <summary>
/// Returns the procedure-stack step list for the conductor surface. The
/// handler always emits the baseline procedure (job briefing, walk the
/// cut, brake test and depart).
///
/// When no tenant is resolved or the train is not found in the caller's
/// organization, the first step is current. Otherwise the handler reads
/// the train's current speed and marks the depart step (<c>2</c>) as
/// current when the train is moving, the walk step (<c>1</c>) when not.
/// </summary>
public class GetConductorProcedureStackQueryHandler
    : IQueryHandler<GetConductorProcedureStackQuery, Result<ConductorProcedureStackDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetConductorProcedureStackQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<ConductorProcedureStackDto>> HandleAsync(
        GetConductorProcedureStackQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<ConductorProcedureStackDto>.Success(
                Baseline(query.TrainId, currentStepIndex: 0));
        }

        // Look up the headline train so we can (a) confirm it belongs to
        // the caller’s org and (b) infer the in-flight step from its
        // current speed.
        var train = await _context.Trains.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.Id == query.TrainId)
            .Select(t => new { t.Id, t.CurrentSpeed })
            .FirstOrDefaultAsync(cancellationToken);

        // A train missing from the caller's organization is not reported as a failure. It gets the
        // same step-0 stack as a request with no tenant, so the caller can't tell the two apart.
        if (train is null)
        {
            return Result<ConductorProcedureStackDto>.Success(
                Baseline(query.TrainId, currentStepIndex: 0));
        }

        // A null speed counts as stopped. A stopped train gives index 1 (briefing Done, walk
        // Current, depart Pending); any positive speed gives index 2 (briefing and walk Done,
        // depart Current).
        var currentStepIndex = (train.CurrentSpeed ?? 0) > 0 ? 2 : 1;

        return Result<ConductorProcedureStackDto>.Success(
            Baseline(query.TrainId, currentStepIndex));
    }

    private static ConductorProcedureStackDto Baseline(Guid trainId, int currentStepIndex)
    {
        // The order of this array fixes the step indices. The handler's hard-coded 1 and 2 depend
        // on Walk staying second and Depart third. The first value of each pair is the key; the
        // second is the display label.
        var keys = new[]
        {
            ("JobBriefing", "Job briefing"),
            ("Walk", "Walk the cut · switching"),
            ("Depart", "Brake test · depart"),
        };

        // Steps before the current index are Done and steps after it are Pending. An index past
        // the last step would mark every step Done.
        var steps = keys
            .Select((k, i) => new ConductorProcedureStepDto(
                k.Item1,
                k.Item2,
                i < currentStepIndex ? "Done"
                  : i == currentStepIndex ? "Current"
                  : "Pending"))
            .ToList();

        return new ConductorProcedureStackDto
        {
            TrainId = trainId,
            CurrentStepIndex = currentStepIndex,
            Steps = steps,
        };
    }
}
