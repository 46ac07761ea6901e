using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Returns the crew shortage detail at one crew change point for the given era.
/// </summary>
public record GetCrewShortageDetailQuery : IQuery<Result<CrewShortageDetailDto>>
{
    /// <summary>
    /// Identifies the crew change point; defaults to Guid.Empty when the initializer omits it.
    /// </summary>
    public Guid CrewChangePointId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so handlers never see a null era code.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
