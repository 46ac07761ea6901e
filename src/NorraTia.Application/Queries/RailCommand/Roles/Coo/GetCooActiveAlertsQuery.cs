using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>COO cockpit, Start From Era Active Alerts panel — era-tuned alert streams.</summary>
public record GetCooActiveAlertsQuery : IQuery<Result<CooActiveAlertsDto>>
{
    /// <summary>Era code; an unparseable or empty code means Current.</summary>
    public string EraCode { get; init; } = string.Empty;
}
