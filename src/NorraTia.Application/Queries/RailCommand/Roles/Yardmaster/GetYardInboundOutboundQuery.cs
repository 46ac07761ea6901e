/*
 * Query carrying a layout and yard location identifier, answered with a Result wrapping a
 * YardInboundOutboundDto.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public record GetYardInboundOutboundQuery : IQuery<Result<YardInboundOutboundDto>>
{
    public Guid LayoutId { get; init; }
    public Guid YardLocationId { get; init; }
}
