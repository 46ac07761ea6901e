using System.Security.Claims;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

/// <summary>
/// Locomotive controls + signal-aspect panel and near-limits context
/// for the engineer cab panel of one train on one layout.
/// </summary>
public record GetEngineerSwitchingContextQuery : IQuery<Result<EngineerSwitchingContextDto>>
{
    /// <summary>
    /// Identifies the train whose controls and signal aspects the cab panel shows.
    /// </summary>
    public Guid TrainId { get; init; }
    /// <summary>
    /// Layout the train runs on, scoping the near-limits context.
    /// </summary>
    public Guid LayoutId { get; init; }
}
