using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Flips an operations schedule's IsActive flag. Returns false when the schedule
/// is not found within the caller's tenant.
/// </summary>
public class ToggleScheduleActiveCommand : ICommand<bool>
{
    public Guid ScheduleId { get; set; }
}

public class ToggleScheduleActiveCommandHandler : ICommandHandler<ToggleScheduleActiveCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ToggleScheduleActiveCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(ToggleScheduleActiveCommand command, CancellationToken cancellationToken = default)
    {
        // A missing tenant and a missing schedule both return false, so callers cannot tell them
        // apart.
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return false;
        }

        var schedule = await _context.OperationsSchedules
            .FirstOrDefaultAsync(s => s.Id == command.ScheduleId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

        if (schedule == null)
        {
            return false;
        }

        // The new state depends on the stored flag. Two successful calls in a row restore the
        // original value.
        if (schedule.IsActive)
        {
            schedule.Deactivate();
        }
        else
        {
            schedule.Activate();
        }

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
