/*
 * Query record carrying a route event id and an era code, which defaults to "Modern".
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

public record GetEngineerRouteEventDetailQuery : IQuery<Result<EngineerRouteEventDetailDto>>
{
    public Guid EventId { get; init; }
    public string EraCode { get; init; } = "Modern";
}
