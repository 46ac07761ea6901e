/*
 * Loads recent Resolved and Closed Trainmaster incidents for one territory and maps them to
 * history DTOs. A single projected, untracked query does the filtering, the newest-first ordering
 * and the row limit in the database. The in-memory step then converts enums to strings and derives
 * the resolution time.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Terminal Trainmaster incidents (Resolved + Closed) for a territory.
/// ResolutionMinutes is computed from the timestamps, not stored.
/// </summary>
public class GetIncidentHistoryForTerritoryQueryHandler(
    IApplicationDbContext context,
    ITenantService tenantService)
    : IQueryHandler<GetIncidentHistoryForTerritoryQuery, Result<IReadOnlyList<IncidentHistoryDto>>>
{
    /// <summary>
    /// Shared across calls; the Contains check against it becomes a status-set filter inside the
    /// database query.
    /// </summary>
    private static readonly TrainmasterIncidentStatus[] TerminalStatuses =
        [TrainmasterIncidentStatus.Resolved, TrainmasterIncidentStatus.Closed];

    public async Task<Result<IReadOnlyList<IncidentHistoryDto>>> HandleAsync(GetIncidentHistoryForTerritoryQuery query, CancellationToken cancellationToken = default)
    {
        // With WindowDays 30, the query keeps incidents resolved within the last 30 days; terminal
        // incidents with no ResolvedAt pass the window test regardless of age.
        var cutoff = DateTime.UtcNow.AddDays(-query.WindowDays);

        // Projected (not full entities): rows only need the history fields.
        var rows = await context.TrainmasterIncidents
            .AsNoTracking()
            .Where(i => i.Territory == query.Territory && TerminalStatuses.Contains(i.Status) && (i.ResolvedAt == null || i.ResolvedAt >= cutoff))
            .OrderByDescending(i => i.ResolvedAt)
            .Take(query.Limit)
            .Select(i => new { i.Id, i.LayoutId, i.Territory, i.Category, i.Status, i.Severity, i.Title, i.OpenedAt, i.ResolvedAt, i.EscalatedToRole })
            .ToListAsync(cancellationToken);

        // Resolution time is rounded to one decimal place, so an incident opened at 10:00 and
        // resolved at 11:25:30 gives 85.5; the value stays null when ResolvedAt is null.
        return Result<IReadOnlyList<IncidentHistoryDto>>.Success(rows.Select(i => new IncidentHistoryDto
        {
            IncidentId = i.Id,
            LayoutId = i.LayoutId,
            Territory = i.Territory,
            Category = i.Category.ToString(),
            Status = i.Status.ToString(),
            Severity = i.Severity.ToString(),
            Title = i.Title,
            OpenedAt = i.OpenedAt,
            ResolvedAt = i.ResolvedAt,
            ResolutionMinutes = i.ResolvedAt is null ? null : Math.Round((i.ResolvedAt.Value - i.OpenedAt).TotalMinutes, 1),
            EscalatedToRole = i.EscalatedToRole
        }).ToList());
    }
}
