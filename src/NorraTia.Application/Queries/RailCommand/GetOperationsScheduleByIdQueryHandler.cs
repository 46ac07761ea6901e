/*
 * Looks up one operations schedule for the current tenant and returns it as a DTO. Soft-deleted
 * schedules are left out. It then counts the tenant's live trains whose current schedule is this
 * one. Next it looks up display names in the layout graph for the start block, the destination
 * block and each step's target block, then builds the DTO. It returns null when there is no
 * current tenant or no matching schedule, so a caller cannot tell the two cases apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetOperationsScheduleByIdQueryHandler : IQueryHandler<GetOperationsScheduleByIdQuery, OperationsScheduleDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetOperationsScheduleByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<OperationsScheduleDto?> HandleAsync(GetOperationsScheduleByIdQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant there is no organization to filter by, so the result is null rather than
        // data from every tenant.
        if (tenantId == null) return null;

        var schedule = await _context.OperationsSchedules
            .FirstOrDefaultAsync(s => s.Id == query.ScheduleId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

        if (schedule == null) return null;

        // Only trains in the same organization that are not soft-deleted count toward the total.
        var assignedTrainCount = await _context.Trains
            .CountAsync(t => t.CurrentScheduleId == schedule.Id && t.OrganizationId == tenantId.Value && t.DeletedAt == null, cancellationToken);

        // Null ids are dropped and duplicates merged, so a schedule whose start and destination
        // are the same block gives a one-element list. An empty list skips the database query.
        var blockIds = new[] { schedule.StartBlockId, schedule.DestinationBlockId }
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        var blockNames = blockIds.Count > 0
            ? await _context.LayoutGraphNodes
                .Where(n => blockIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? n.NodeType.ToString(), cancellationToken)
            : new Dictionary<Guid, string>();

        var rawSteps = ListOperationsSchedulesQueryHandler.DeserializeSteps(schedule.Metadata);

        // Resolve block names for any step TargetBlockIds not already covered by schedule Start/End.
        var stepBlockIds = rawSteps
            .Where(st => st.TargetBlockId.HasValue)
            .Select(st => st.TargetBlockId!.Value)
            .Distinct()
            .Except(blockIds)
            .ToList();
        if (stepBlockIds.Count > 0)
        {
            var stepNames = await _context.LayoutGraphNodes
                .Where(n => stepBlockIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, n => n.Name ?? n.NodeType.ToString(), cancellationToken);

            foreach (var kvp in stepNames)
                blockNames[kvp.Key] = kvp.Value;
        }

        var steps = rawSteps.Select(st => new ScheduleStepDto
        {
            Order = st.Order,
            StepType = st.StepType,
            TargetBlockId = st.TargetBlockId,
            TargetBlockName = st.TargetBlockId.HasValue && blockNames.TryGetValue(st.TargetBlockId.Value, out var n) ? n : st.TargetBlockName,
            SpeedMph = st.SpeedMph,
            WaitDurationSeconds = st.WaitDurationSeconds,
        }).ToList();

        return new OperationsScheduleDto
        {
            Id = schedule.Id,
            LayoutId = schedule.LayoutId,
            Name = schedule.Name,
            Description = schedule.Description,
            ScheduleType = schedule.ScheduleType,
            StartBlockId = schedule.StartBlockId,
            StartBlockName = schedule.StartBlockId.HasValue && blockNames.TryGetValue(schedule.StartBlockId.Value, out var sbn) ? sbn : null,
            DestinationBlockId = schedule.DestinationBlockId,
            DestinationBlockName = schedule.DestinationBlockId.HasValue && blockNames.TryGetValue(schedule.DestinationBlockId.Value, out var dbn) ? dbn : null,
            Priority = schedule.Priority,
            IsActive = schedule.IsActive,
            DwellTimeSeconds = schedule.DwellTime,
            StartTime = schedule.StartTime,
            WatchdogTimeout = schedule.WatchdogTimeout,
            MaxRetries = schedule.MaxRetries,
            AssignedTrainCount = assignedTrainCount,
            LastExecutedAt = schedule.LastExecuted,
            ExecutionCount = schedule.ExecutionCount,
            Steps = steps,
            CreatedAt = schedule.CreatedAt,
        };
    }
}
