/*
 * Lists the hardware connections configured for a layout in the current tenant, including driver
 * details, capability flags and host-claim state. The handler projects entities straight into
 * LayoutHardwareConnectionDto as part of the EF query, so filtering, sorting and mapping are done
 * in one round trip.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

public class GetLayoutHardwareConnectionsQuery : IQuery<List<LayoutHardwareConnectionDto>>
{
    public Guid LayoutId { get; set; }
}

/// <summary>
/// String members default to empty, so a DTO built outside the handler never carries null
/// DriverType, ConnectionString or DisplayName; the handler also coalesces null DriverType and
/// ConnectionString to empty.
/// </summary>
public class LayoutHardwareConnectionDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string DriverType { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool CanTrackPower { get; set; }
    public bool CanLocoControl { get; set; }
    public bool CanTurnoutControl { get; set; }
    public bool CanDetection { get; set; }
    public bool CanSignalControl { get; set; }
    public bool CanRailCom { get; set; }
    public bool CanProgramming { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsEnabled { get; set; }
    public bool AutoConnect { get; set; }
    public int SortOrder { get; set; }
    public string? DriverConfig { get; set; }

    // Host-claim state. IsClaimed is computed from
    // LayoutHardwareConnection.ClaimedByInstanceId.
    public bool IsClaimed { get; set; }
    /// <summary>
    /// Null means no host holds the connection, and IsClaimed mirrors exactly this;
    /// ClaimedByMachine and ClaimedAt are copied as stored alongside it.
    /// </summary>
    public Guid? ClaimedByInstanceId { get; set; }
    public string? ClaimedByMachine { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public string? LastModifiedSource { get; set; }
}

public class GetLayoutHardwareConnectionsQueryHandler : IQueryHandler<GetLayoutHardwareConnectionsQuery, List<LayoutHardwareConnectionDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutHardwareConnectionsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<LayoutHardwareConnectionDto>> HandleAsync(
        GetLayoutHardwareConnectionsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing tenant yields an empty list rather than null, unlike the graph queries.
        if (tenantId is null) return new List<LayoutHardwareConnectionDto>();

        // Rows are filtered only on layout and organization, then ordered by SortOrder with
        // DisplayName as tie-break: connections with SortOrder 0 named "B" and "A" and one with
        // SortOrder 1 come out as A, B, then the SortOrder 1 entry. DisplayName is not coalesced,
        // unlike DriverType and ConnectionString.
        return await _context.LayoutHardwareConnections
            .Where(c => c.LayoutId == query.LayoutId && c.OrganizationId == tenantId.Value)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.DisplayName)
            .Select(c => new LayoutHardwareConnectionDto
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
                IsClaimed = c.ClaimedByInstanceId.HasValue,
                ClaimedByInstanceId = c.ClaimedByInstanceId,
                ClaimedByMachine = c.ClaimedByMachine,
                ClaimedAt = c.ClaimedAt,
                LastModifiedSource = c.LastModifiedSource,
            })
            .ToListAsync(cancellationToken);
    }
}
