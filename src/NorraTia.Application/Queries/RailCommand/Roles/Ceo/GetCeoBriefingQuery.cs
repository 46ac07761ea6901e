using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// The CEO's one-glance morning screen: the few things that need a decision
/// today.
/// </summary>
public record GetCeoBriefingQuery : IQuery<Result<CeoBriefingDto>>
{
    /// <summary>
    /// Upper bound on briefing items shown on the CEO's morning screen.
    /// </summary>
    public int MaxItems { get; init; } = 5;
}
