using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Lists one track layout's work windows, optionally limited to open ones and to a time range.
/// </summary>
public record GetWorkScheduleQuery : IQuery<Result<IReadOnlyList<WorkWindowDto>>>
{
    /// <summary>
    /// Always applied as a filter, so an unset (empty) id matches only windows stored with an empty
    /// layout id.
    /// </summary>
    public Guid LayoutId { get; init; }
    public bool OpenOnly { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
}

public class GetWorkScheduleQueryHandler : IQueryHandler<GetWorkScheduleQuery, Result<IReadOnlyList<WorkWindowDto>>>
{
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

        q = q.Where(w => w.TrackLayoutId == query.LayoutId);

        if (query.OpenOnly)
            q = q.Where(w => OpenStatuses.Contains(w.Status));

        // This and the next filter keep windows that overlap the range. A window ending at or
        // after FromUtc and starting at or before ToUtc is kept, and a missing ScopeTo or
        // ScopeFrom counts as open-ended. For example, a 09:00–11:00 window matches a range of
        // 10:00–12:00.
        if (query.FromUtc.HasValue)
            q = q.Where(w => w.ScopeTo == null || w.ScopeTo >= query.FromUtc.Value);

        if (query.ToUtc.HasValue)
            q = q.Where(w => w.ScopeFrom == null || w.ScopeFrom <= query.ToUtc.Value);

        // Windows without a scheduled start sort by their request time instead, so they fall in
        // among the scheduled ones.
        var rows = await q
            .OrderBy(w => w.ScopeFrom ?? w.RequestedAt)
            .Select(w => new WorkWindowDto
            {
                Id = w.Id,
                OrganizationId = w.OrganizationId,
                TrackLayoutId = w.TrackLayoutId,
                GangId = w.GangId,
                MaintenancePlanId = w.MaintenancePlanId,
                WeldIds = w.WeldIds,
                WindowType = w.WindowType,
                Status = w.Status,
                RequestedAt = w.RequestedAt,
                RequestedByUserId = w.RequestedByUserId,
                AuthorizedAt = w.AuthorizedAt,
                AuthorizedByUserId = w.AuthorizedByUserId,
                ScopeFrom = w.ScopeFrom,
                ScopeTo = w.ScopeTo,
                CrewOnGround = w.CrewOnGround,
                CompletedAt = w.CompletedAt,
                CompletedByUserId = w.CompletedByUserId,
                Notes = w.Notes,
                CreatedAt = w.CreatedAt,
                CreatedBy = w.CreatedBy
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<WorkWindowDto>>.Success(rows);
    }
}
