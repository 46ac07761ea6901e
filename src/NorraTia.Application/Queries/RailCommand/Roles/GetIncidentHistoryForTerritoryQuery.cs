using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Returns "similar incidents" in the same territory / layout over the
/// last `windowDays` (default 30). Drives the "what happened on this
/// territory before, and how was it resolved?" section on the
/// incident-detail page.
/// </summary>
public record GetIncidentHistoryForTerritoryQuery
    : IQuery<Result<IReadOnlyList<IncidentHistoryDto>>>
{
    public Guid LayoutId { get; init; }
    public string? Territory { get; init; }
    /// <summary>
    /// The window defaults to 30 days when the caller does not set it.
    /// </summary>
    public int WindowDays { get; init; } = 30;
    /// <summary>Most rows returned, newest resolution first.</summary>
    public int Limit { get; init; } = 50;
}
