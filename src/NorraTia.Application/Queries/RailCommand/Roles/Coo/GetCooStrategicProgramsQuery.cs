/*
 * Defines the strategic programs query, which carries an era code that defaults to an empty
 * string.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

public record GetCooStrategicProgramsQuery : IQuery<Result<CooStrategicProgramsDto>>
{
    public string EraCode { get; init; } = string.Empty;
}
