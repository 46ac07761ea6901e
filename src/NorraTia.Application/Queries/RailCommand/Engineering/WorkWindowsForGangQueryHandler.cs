/*
 * Lists a tenant's work windows assigned to one gang across all layouts, newest created first,
 * open ones only unless the caller turns that off, mapped to the same WorkWindowDto shape as the
 * schedule query.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public record GetWorkWindowsForGangQuery : IQuery<Result<IReadOnlyList<WorkWindowDto>>>
{
    public Guid GangId { get; init; }
    /// <summary>
    /// Defaults to true, the opposite of GetWorkScheduleQuery.OpenOnly, so a plain query omits
    /// windows in any status other than the three open ones.
    /// </summary>
    public bool OpenOnly { get; init; } = true;
}

public class GetWorkWindowsForGangQueryHandler : IQueryHandler<GetWorkWindowsForGangQuery, Result<IReadOnlyList<WorkWindowDto>>>
{
    private static readonly WorkWindowStatus[] OpenStatuses =
    {
        WorkWindowStatus.Requested,
        WorkWindowStatus.Authorized,
        WorkWindowStatus.InProgress
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetWorkWindowsForGangQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<WorkWindowDto>>> HandleAsync(
        GetWorkWindowsForGangQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // No layout filter here; the tenant and gang id alone bound the rows, and windows with no
        // gang are never matched by a gang id.
        var q = _context.WorkWindows
            .Where(w => w.OrganizationId == organizationId && w.GangId == query.GangId);

        if (query.OpenOnly)
            q = q.Where(w => OpenStatuses.Contains(w.Status));

        // Ordered by CreatedAt rather than planned start, so the most recently created window
        // comes first regardless of when it is scheduled.
        var rows = await q
            .OrderByDescending(w => w.CreatedAt)
            .Select(w => new WorkWindowDto
            {
                Id = w.Id,
                PublicId = w.PublicId,
                LayoutId = w.LayoutId,
                EdgeId = w.EdgeId,
                WindowType = w.WindowType.ToString(),
                Status = w.Status.ToString(),
                PlannedStart = w.PlannedStart,
                PlannedEnd = w.PlannedEnd,
                ActualStart = w.ActualStart,
                ActualEnd = w.ActualEnd,
                GangId = w.GangId,
                RequestedByUserId = w.RequestedByUserId,
                ApprovedByUserId = w.ApprovedByUserId
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<WorkWindowDto>>.Success(rows);
    }
}
