/*
 * Lists a tenant's work windows on one layout, optionally only open ones and only those
 * overlapping a UTC time range, ordered by planned start and projected to WorkWindowDto with the
 * enum fields given as their names.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public record GetWorkScheduleQuery : IQuery<Result<IReadOnlyList<WorkWindowDto>>>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// False by default, so windows in every status are returned unless the caller asks for open
    /// ones.
    /// </summary>
    public bool OpenOnly { get; init; }
    /// <summary>
    /// Either bound may be left null to leave that side of the range unbounded.
    /// </summary>
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
}

public class GetWorkScheduleQueryHandler : IQueryHandler<GetWorkScheduleQuery, Result<IReadOnlyList<WorkWindowDto>>>
{
    /// <summary>
    /// The statuses treated as open when OpenOnly is set.
    /// </summary>
    private static readonly WorkWindowStatus[] OpenStatuses =
    {
        WorkWindowStatus.Requested,
        WorkWindowStatus.Authorized,
        WorkWindowStatus.InProgress
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetWorkScheduleQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<WorkWindowDto>>> HandleAsync(
        GetWorkScheduleQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        var q = _context.WorkWindows
            .Where(w => w.OrganizationId == organizationId);

        // The layout filter always applies, so an unset LayoutId of Guid.Empty matches only
        // windows stored with that empty id, not all layouts.
        q = q.Where(w => w.LayoutId == query.LayoutId);

        if (query.OpenOnly)
            q = q.Where(w => OpenStatuses.Contains(w.Status));

        // This and the next filter keep windows that overlap the range. A window ending at or
        // after FromUtc and starting at or before ToUtc is kept. For example, a 09:00–11:00
        // window matches a range of 10:00–12:00.
        if (query.FromUtc.HasValue)
            q = q.Where(w => w.PlannedEnd >= query.FromUtc.Value);

        if (query.ToUtc.HasValue)
            q = q.Where(w => w.PlannedStart <= query.ToUtc.Value);

        // Filtering, ordering and projection are built into one query before ToListAsync; when no
        // window matches, the result is an empty list still wrapped in Success.
        var rows = await q
            .OrderBy(w => w.PlannedStart)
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
