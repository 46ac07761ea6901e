/*
 * Query message holding a layout id and a track id, answered with a Result wrapping a
 * YardTrackDetailDto.
 */
using System;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public record GetYardTrackDetailQuery : IQuery<Result<YardTrackDetailDto>>
{
    /// <summary>
    /// Both ids are init-only, so they are fixed once the query is built.
    /// </summary>
    public Guid LayoutId { get; init; }
    public Guid TrackId { get; init; }
}
