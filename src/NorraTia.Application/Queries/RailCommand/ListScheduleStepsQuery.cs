using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListScheduleStepsQuery : IQuery<List<ScheduleStepRowDto>>
{
    public Guid ScheduleId { get; set; }
}

public class ListScheduleStepsQueryHandler : IQueryHandler<ListScheduleStepsQuery, List<ScheduleStepRowDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListScheduleStepsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<ScheduleStepRowDto>> HandleAsync(ListScheduleStepsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a current tenant there is nothing to scope by, so an empty list is returned
        // instead of an error.
        if (!tenantId.HasValue)
        {
            return new List<ScheduleStepRowDto>();
        }

        var schedule = await _context.OperationsSchedules
            .Include(s => s.Steps)
            .FirstOrDefaultAsync(
                s => s.Id == query.ScheduleId &&
                     s.OrganizationId == tenantId.Value &&
                     s.DeletedAt == null,
                cancellationToken);

        // An unknown, deleted or other-tenant schedule gives an empty list, the same as a schedule
        // with no steps.
        if (schedule == null)
        {
            return new List<ScheduleStepRowDto>();
        }

        // Soft-deleted steps are filtered in memory because Include loads them too.
        var steps = schedule.Steps
            .Where(s => s.DeletedAt == null)
            .OrderBy(s => s.StepOrder)
            .ToList();

        // Resolve TargetBlockId -> node name in one batched query so the
        // Schedule tab can show a friendly name without a per-row lookup.
        var blockIds = steps
            .Where(s => s.TargetBlockId.HasValue)
            .Select(s => s.TargetBlockId!.Value)
            .Distinct()
            .ToList();

        // The lookup is skipped when no step has a target block. A target block that is
        // soft-deleted or not found is left out of the map, and a node with no name falls back to
        // its NodeType.
        var blockNames = blockIds.Count > 0
            ? await _context.LayoutGraphNodes
                .Where(n => blockIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? n.NodeType.ToString(), cancellationToken)
            : new Dictionary<Guid, string>();

        // The name is null when a step has no target block or the block was not found.
        return steps.Select(s => new ScheduleStepRowDto(
            s.Id,
            s.OperationsScheduleId,
            s.StepOrder,
            s.Kind.ToString(),
            s.StepType,
            s.TargetBlockId,
            s.TargetBlockId.HasValue && blockNames.TryGetValue(s.TargetBlockId.Value, out var name) ? name : null,
            s.SpeedMph,
            s.WaitDurationSeconds)).ToList();
    }
}
