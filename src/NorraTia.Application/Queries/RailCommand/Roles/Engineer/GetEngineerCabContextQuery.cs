/*
 * Requests the engineer's cab context for one train on one layout, with the era code defaulting to
 * "Modern" when not set.
 */
namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;


using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

public record GetEngineerCabContextQuery : IQuery<Result<EngineerCabContextDto>>
{
    public Guid TrainId { get; init; }

    public Guid LayoutId { get; init; }

    public string EraCode { get; init; } = "Modern";
}
