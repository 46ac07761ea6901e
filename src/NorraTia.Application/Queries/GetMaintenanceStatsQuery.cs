using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries;

/// <summary>
/// Maintenance statistics of one rolling stock item of the current organisation.
/// </summary>
public class GetMaintenanceStatsQuery : IQuery<MaintenanceStatsDto>
{
    public Guid RollingStockId { get; set; }
}
