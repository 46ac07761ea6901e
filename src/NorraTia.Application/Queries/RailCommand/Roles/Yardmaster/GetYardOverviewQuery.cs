/*
 * Carries a layout id and an optional yard location id for a query that yields a yard overview
 * result.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public record GetYardOverviewQuery
    : IQuery<Result<YardOverviewDto>>
{
    public Guid  LayoutId       { get; init; }
    public Guid? YardLocationId { get; init; }
}
