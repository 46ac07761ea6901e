/*
 * Asks for the VP mechanical dashboard KPIs for a single era code, which is the record's only
 * filter.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public record GetVpMechanicalDashboardKpisQuery : IQuery<Result<VpMechanicalKpisDto>>
{
    public string EraCode { get; init; } = string.Empty;
}
