using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Migrates a schedule from its legacy <c>Metadata</c> JSON-blob steps to discrete
/// <c>ScheduleStep</c> rows, tombstoning its prior rows first in the same save.
/// Idempotent — re-running soft-deletes and re-creates the same shape — and additive:
/// the Metadata itself is left untouched.
/// </summary>
public class SyncScheduleStepsCommand : ICommand<SyncScheduleStepsResult>
{
    public Guid ScheduleId { get; set; }
}

public class SyncScheduleStepsResult
{
    public bool Success { get; set; }
    public Guid ScheduleId { get; set; }
    public int StepsWritten { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SyncScheduleStepsCommandHandler : ICommandHandler<SyncScheduleStepsCommand, SyncScheduleStepsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public SyncScheduleStepsCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SyncScheduleStepsResult> HandleAsync(SyncScheduleStepsCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new SyncScheduleStepsResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        // Steps must be loaded here, or the loop below sees no rows and the old steps stay live
        // beside the new ones.
        var schedule = await _context.OperationsSchedules
            .Include(s => s.Steps)
            .FirstOrDefaultAsync(s => s.Id == command.ScheduleId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

        if (schedule == null)
        {
            return new SyncScheduleStepsResult { Success = false, ErrorMessage = "Schedule not found or access denied" };
        }

        // Only live rows are tombstoned, so rows deleted by an earlier run keep their first
        // deletion.
        foreach (var existing in schedule.Steps.Where(s => s.DeletedAt == null))
        {
            existing.Delete(null);
        }

        // Parsing is shared with the list query, so both read Metadata the same way.
        var steps = ListOperationsSchedulesQueryHandler.DeserializeSteps(schedule.Metadata);

        var written = 0;
        var index = 0;
        // Indexes are renumbered from 0 in Order sequence. Gaps and ties collapse: orders 10, 20,
        // 20 become 0, 1, 2, and OrderBy is stable, so tied steps keep their Metadata order.
        foreach (var ordered in steps.OrderBy(s => s.Order))
        {
            var step = ScheduleStep.Create(
                schedule.OrganizationId,
                schedule.Id,
                index,
                ordered.StepType,
                ordered.TargetBlockId,
                ordered.SpeedMph,
                ordered.WaitDurationSeconds);
            schedule.Steps.Add(step);
            index++;
            written++;
        }

        // Tombstones and new rows go in one save. If no steps parse, every existing row is still
        // tombstoned and StepsWritten is 0.
        await _context.SaveChangesAsync(cancellationToken);

        return new SyncScheduleStepsResult
        {
            Success = true,
            ScheduleId = schedule.Id,
            StepsWritten = written
        };
    }
}
