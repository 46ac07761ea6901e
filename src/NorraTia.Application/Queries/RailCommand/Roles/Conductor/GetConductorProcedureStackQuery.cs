namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

/// <summary>
/// Requests the ordered procedure stack for a train.
/// </summary>
public record GetConductorProcedureStackQuery
    : IQuery<Result<ConductorProcedureStackDto>>
{
    /// <summary>
    /// The train whose procedure stack is requested; nothing in this record checks it against an
    /// empty Guid.
    /// </summary>
    public Guid TrainId { get; init; }
}
