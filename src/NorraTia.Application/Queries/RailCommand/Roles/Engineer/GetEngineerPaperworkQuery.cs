/*
 * Query for one train's engineer paperwork, tagged with an era code.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;
using NorraTia.SharedKernel.RailCommand;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

public record GetEngineerPaperworkQuery : IQuery<Result<EngineerPaperworkDto>>
{
    public Guid TrainId { get; init; }
    /// <summary>
    /// Callers that omit the era get the modern one.
    /// </summary>
    public string EraCode { get; init; } = EraCodes.Modern;
}
