/*
 * Lists the current tenant's hardware connections as DTOs, optionally narrowed to one layout. The
 * handler reads the tenant from ITenantService, builds a filtered and ordered database query,
 * loads the rows, then maps each entity to a HardwareConnectionDto in memory. With no current
 * tenant it returns an empty list without querying the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetHardwareConnectionsQuery : IQuery<List<HardwareConnectionDto>>
{
    /// <summary>
    /// When null, connections from every layout of the tenant are returned; when set, only those of
    /// that layout.
    /// </summary>
    public Guid? LayoutId { get; set; }
}

public class GetHardwareConnectionsQueryHandler : IQueryHandler<GetHardwareConnectionsQuery, List<HardwareConnectionDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetHardwareConnectionsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<HardwareConnectionDto>> HandleAsync(
        GetHardwareConnectionsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return new List<HardwareConnectionDto>();

        // Rows of other organizations and soft-deleted rows, those with DeletedAt set, are
        // excluded before any layout filter is added.
        var q = _context.LayoutHardwareConnections
            .Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null);

        if (query.LayoutId.HasValue)
            q = q.Where(c => c.LayoutId == query.LayoutId.Value);

        // Sorting runs in the database before loading: two rows with SortOrder 1 named "B" and "A"
        // come back as "A", then "B".
        var items = await q.OrderBy(c => c.SortOrder).ThenBy(c => c.DisplayName).ToListAsync(cancellationToken);

        return items.Select(c => new HardwareConnectionDto
        {
            Id = c.Id,
            LayoutId = c.LayoutId,
            DriverType = c.DriverType ?? string.Empty,
            ConnectionString = c.ConnectionString ?? string.Empty,
            DisplayName = c.DisplayName,
            CanTrackPower = c.CanTrackPower,
            CanLocoControl = c.CanLocoControl,
            CanTurnoutControl = c.CanTurnoutControl,
            CanDetection = c.CanDetection,
            CanSignalControl = c.CanSignalControl,
            CanRailCom = c.CanRailCom,
            CanProgramming = c.CanProgramming,
            IsPrimary = c.IsPrimary,
            IsEnabled = c.IsEnabled,
            AutoConnect = c.AutoConnect,
            SortOrder = c.SortOrder,
            DriverConfig = c.DriverConfig,
            IsClaimed = c.IsClaimed,
            ClaimedByInstanceId = c.ClaimedByInstanceId,
            ClaimedByMachine = c.ClaimedByMachine,
            ClaimedAt = c.ClaimedAt,
            LastModifiedSource = c.LastModifiedSource,
        }).ToList();
    }
}
