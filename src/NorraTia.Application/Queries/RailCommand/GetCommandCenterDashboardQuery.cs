/*
 * Parameterless request whose result is the command center dashboard DTO.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCommandCenterDashboardQuery : IQuery<CommandCenterDashboardDto>
{
}
