/*
 * Query shapes for one rolling stock item's speed profile, possibly absent, or for a batch of ids
 * defaulting to empty.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetSpeedProfileQuery : IQuery<SpeedProfileDto?>
{
    public Guid RollingStockId { get; init; }
}

public class GetSpeedProfilesQuery : IQuery<List<SpeedProfileDto>>
{
    public IReadOnlyCollection<Guid> RollingStockIds { get; init; } = Array.Empty<Guid>();
}
