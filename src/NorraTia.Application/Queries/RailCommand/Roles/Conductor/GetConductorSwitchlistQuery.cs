using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

/// <summary>
/// Switchlist card query for the conductor role surface.
/// </summary>
public record GetConductorSwitchlistQuery
    : IQuery<Result<IReadOnlyList<ConductorSwitchlistCardDto>>>
{
    /// <summary>
    /// If this is not set, it stays Guid.Empty.
    /// </summary>
    public Guid TrainId { get; init; }
}
