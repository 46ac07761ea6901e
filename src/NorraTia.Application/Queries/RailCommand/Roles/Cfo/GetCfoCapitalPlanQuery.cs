using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// C-suite Coordinator card: the Chief Financial Officer's capital plan.
/// </summary>
public record GetCfoCapitalPlanQuery() : IQuery<Result<CfoCapitalPlanDto>>;
