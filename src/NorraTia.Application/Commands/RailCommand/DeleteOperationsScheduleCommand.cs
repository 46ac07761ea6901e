/*
 * Soft-deletes an operations schedule of the current tenant and deactivates it. It also clears the
 * schedule as the current one on every live train of that tenant that points to it, and saves all
 * of these changes together. It returns false without changes when there is no tenant or when the
 * schedule is missing or already deleted.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteOperationsScheduleCommand : ICommand<bool>
{
    public Guid ScheduleId { get; set; }
}

public class DeleteOperationsScheduleCommandHandler : ICommandHandler<DeleteOperationsScheduleCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DeleteOperationsScheduleCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(DeleteOperationsScheduleCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return false;

        var schedule = await _context.OperationsSchedules
            .FirstOrDefaultAsync(s => s.Id == command.ScheduleId
                && s.OrganizationId == tenantId.Value
                && s.DeletedAt == null, cancellationToken);

        if (schedule == null)
            return false;

        // Both the timestamp and Deactivate are applied, so the schedule reads as deleted and
        // inactive.
        schedule.DeletedAt = DateTime.UtcNow;
        schedule.Deactivate();

        // Detach trains that referenced this schedule as their "current" — leaves the trains intact.
        var attachedTrains = await _context.Trains
            .Where(t => t.CurrentScheduleId == command.ScheduleId
                && t.OrganizationId == tenantId.Value
                && t.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // ClearSchedule runs once per matched train; trains whose current schedule is a different
        // one are untouched.
        foreach (var train in attachedTrains)
            train.ClearSchedule();

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
