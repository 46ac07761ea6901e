using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

// Scorecard drill-down for a single RollingStock car.
public record GetConductorCarDetailQuery
    : IQuery<Result<ConductorCarDetailDto>>
{
    /// <summary>
    /// Identifies the one car whose detail is requested; left unset it stays Guid.Empty.
    /// </summary>
    public Guid RollingStockId { get; init; }
}
