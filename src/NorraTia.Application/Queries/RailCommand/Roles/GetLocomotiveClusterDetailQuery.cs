/*
 * Query message asking for one locomotive cluster's detail along with a capped number of history
 * entries.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Locomotive cluster detail keyed by RollingStockId.
/// </summary>
public record GetLocomotiveClusterDetailQuery : IQuery<Result<LocomotiveClusterDetailDto>>
{
    public Guid RollingStockId { get; init; }

    /// <summary>
    /// Defaults to 5 when the caller does not set it.
    /// </summary>
    public int HistoryLimit { get; init; } = 5;
}
