using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Aggregates open incidents across the lifecycle sources (brake test failure, bad order,
/// rail-command operations events) into a unified <see cref="OpenIncidentDto"/> projection
/// per yard territory.
///
/// Read-only. Open <see cref="TrainmasterIncident"/> lifecycle rows are surfaced as they
/// stand; source rows that already have a lifecycle row are skipped so each incident
/// surfaces once.
///
/// <para>
/// <b>Timestamps in DB are UTC.</b> Reads compare against a UTC cutoff (24h rolling).
/// </para>
/// <para>
/// <b>Mount-skew allowance (5 min).</b> Upstream timestamps can be slightly ahead
/// of the NorraTia host clock, so the cutoff is widened by 5 minutes.
/// </para>
/// </summary>
public record GetOpenIncidentsForTerritoryQuery : IQuery<Result<IReadOnlyList<OpenIncidentDto>>>
{
    public Guid LayoutId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public string Territory { get; init; }

    /// <summary>
    /// Lookback cap on rail-command operations events. Bounds the in-memory ops-event
    /// query so a noisy depot can't OOM the page on first paint. Default 50.
    /// </summary>
    public int MaxOpsEvents { get; init; } = 50;
}

/// <summary>
/// The four sources are read one after another on the same context, and the merged list is sorted
/// only at the end.
/// </summary>
public class GetOpenIncidentsForTerritoryQueryHandler
    : IQueryHandler<GetOpenIncidentsForTerritoryQuery, Result<IReadOnlyList<OpenIncidentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    /// <summary>
    /// Subtracted from the cutoff along with the 24 hours, so the window reaches back 24 h 5 min;
    /// for example, at 12:00 UTC the cutoff is 11:55 UTC the previous day.
    /// </summary>
    private const double FutureSkewMinutes = 5;
    /// <summary>
    /// Only ops events of these types are read as incidents.
    /// </summary>
    private static readonly OperationsEventType[] IncidentEventTypes =
    {
        OperationsEventType.Incident,
        OperationsEventType.InterlockWarning,
    };

    /// <summary>
    /// Only these statuses count as open; lifecycle rows in any other status are neither returned
    /// nor used to skip source rows.
    /// </summary>
    private static readonly TrainmasterIncidentStatus[] OpenStatuses =
    {
        TrainmasterIncidentStatus.Open,
        TrainmasterIncidentStatus.Escalated,
    };

    public GetOpenIncidentsForTerritoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<OpenIncidentDto>>> HandleAsync(
        GetOpenIncidentsForTerritoryQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A null territory becomes empty, and the trimmed value is used for every source filter
        // and for the upper-cased Territory on synthesized rows.
        var territoryFilter = (query.Territory ?? string.Empty).Trim();

        // 24-hour rolling cutoff + 5-min mount-skew allowance. `DateTime.UtcNow` is
        // intentional — timestamps are persisted as UTC.
        var cutoffUtc = DateTime.UtcNow.AddMinutes(-FutureSkewMinutes).AddHours(-24);

        // 1) Lifecycle rows (Open / Escalated).
        var incidents = await _context.TrainmasterIncidents
            .AsNoTracking()
            .Where(i =>
                i.OrganizationId == organizationId
                && i.LayoutId == query.LayoutId
                && i.OpenedAt >= cutoffUtc
                && OpenStatuses.Contains(i.Status))
            .ToListAsync(cancellationToken);

        // Index lifecycle rows by their natural source id per kind so source rows
        // that were already promoted surface only once.
        var brakeTestIdsInLifecycle = incidents
            .Where(i => i.SourceKind == TrainmasterIncidentSourceKind.BrakeTestFailure && i.SourceRefId.HasValue)
            .Select(i => i.SourceRefId!.Value)
            .ToHashSet();

        // Each source kind gets its own id set, so matching ids in different sources never
        // suppress each other.
        var badOrderIdsInLifecycle = incidents
            .Where(i => i.SourceKind == TrainmasterIncidentSourceKind.BadOrder && i.SourceRefId.HasValue)
            .Select(i => i.SourceRefId!.Value)
            .ToHashSet();

        // Promoted ops events are keyed under the ManualReport source kind, matching the Source
        // value given to unpromoted ops events below.
        var opsEventIdsInLifecycle = incidents
            .Where(i => i.SourceKind == TrainmasterIncidentSourceKind.ManualReport && i.SourceRefId.HasValue)
            .Select(i => i.SourceRefId!.Value)
            .ToHashSet();

        var results = new List<OpenIncidentDto>();

        // Keep every lifecycle row of the territory open to the operator.
        foreach (var incident in incidents)
        {
            // Lifecycle rows carry no era, so they are filtered by layout (above) and territory;
            // all of them still index the source rows below. An empty territory, like the ops-event
            // match, keeps every row of the layout.
            if (territoryFilter.Length > 0 && incident.Territory?.ToUpper() != territoryFilter.ToUpper())
                continue;

            results.Add(incident.ToOpenIncidentDto(incident.Territory));
        }

        // 2) Rail-command ops events with EventType in {Incident, InterlockWarning}.
        // The territory is matched against the event's JSON data.
        var opsEvents = await _context.OperationsEvents
            .AsNoTracking()
            .Where(e =>
                e.LayoutId == query.LayoutId
                && e.ActiveEra == query.EraCode
                && e.CreatedAt >= cutoffUtc
                && IncidentEventTypes.Contains(e.EventType)
                && e.DataJson != null
                && e.DataJson.Contains(territoryFilter))
            .OrderByDescending(e => e.CreatedAt)
            .Take(query.MaxOpsEvents)
            .Select(e => new
            {
                e.Id,
                e.EventType,
                e.CreatedAt,
            })
            .ToListAsync(cancellationToken);

        foreach (var ev in opsEvents)
        {
            // Ops events already promoted to a lifecycle row are skipped here; the lifecycle row
            // added above stands in for them, so the event surfaces only once.
            if (opsEventIdsInLifecycle.Contains(ev.Id))
                continue;

            // Ops events carry no severity of their own, so each is reported as Warning and
            // described by its event type name.
            results.Add(new OpenIncidentDto
            {
                SourceRefId = ev.Id,
                SourceKind = TrainmasterIncidentSourceKind.ManualReport.ToString(),
                LayoutId = query.LayoutId,
                Territory = territoryFilter.ToUpper(),
                Status = TrainmasterIncidentStatus.Open.ToString(),
                Severity = IncidentSeverity.Warning.ToString(),
                Title = ev.EventType.ToString(),
                OpenedAt = ev.CreatedAt,
            });
        }

        // 3) Brake test failures — direct query.
        var brakeFailures = await _context.Set<BrakeTestResult>()
            .AsNoTracking()
            .Where(r =>
                r.OrganizationId == organizationId
                && r.Session.LayoutId == query.LayoutId
                && r.ActiveEra == query.EraCode
                && r.TestDateTime >= cutoffUtc
                && !r.Passed
                && r.Session.ClassDescription != null
                && r.Session.ClassDescription.ToUpper() == territoryFilter.ToUpper())
            .Select(r => new
            {
                r.Id,
                r.TestDateTime,
                r.Session.CarNumber,
            })
            .ToListAsync(cancellationToken);

        foreach (var f in brakeFailures)
        {
            // A brake failure already promoted to a lifecycle row is skipped so it appears only
            // once.
            if (brakeTestIdsInLifecycle.Contains(f.Id))
                continue;

            results.Add(new OpenIncidentDto
            {
                SourceRefId = f.Id,
                SourceKind = TrainmasterIncidentSourceKind.BrakeTestFailure.ToString(),
                LayoutId = query.LayoutId,
                Territory = territoryFilter.ToUpper(),
                Status = TrainmasterIncidentStatus.Open.ToString(),
                Severity = IncidentSeverity.Warning.ToString(),
                Title = $"Brake test did not pass (car: {f.CarNumber ?? "—"})",
                OpenedAt = f.TestDateTime,
            });
        }

        // 4) Bad orders.
        var badOrders = await _context.Set<YardBadOrder>()
            .AsNoTracking()
            .Where(b =>
                b.OrganizationId == organizationId
                && b.LayoutId == query.LayoutId
                && b.ActiveEra == query.EraCode
                && b.OpenedAt >= cutoffUtc
                && !b.IsResolved
                && b.YardAbbreviation != null
                && b.YardAbbreviation.ToUpper() == territoryFilter.ToUpper())
            .Select(b => new
            {
                b.Id,
                b.Severity,
                b.IsResolved,
                b.CarNumber,
                b.OpenedAt,
            })
            .ToListAsync(cancellationToken);

        foreach (var b in badOrders)
        {
            // A bad order promoted to a lifecycle row appears only through that row, not again
            // here.
            if (badOrderIdsInLifecycle.Contains(b.Id))
                continue;

            results.Add(new OpenIncidentDto
            {
                SourceRefId = b.Id,
                SourceKind = TrainmasterIncidentSourceKind.BadOrder.ToString(),
                LayoutId = query.LayoutId,
                Territory = territoryFilter.ToUpper(),
                Status = TrainmasterIncidentStatus.Open.ToString(),
                Severity = MapBadOrderSeverity(b.Severity).ToString(),
                Title = Truncate($"Bad order {b.CarNumber} ({b.Severity}) at {territoryFilter.ToUpper()}", 280),
                OpenedAt = b.OpenedAt,
            });
        }

        // Stable output ordering: Critical first, then most-recently-opened
        // timestamp. Deterministic so a UI re-render doesn't reshuffle the page.
        IReadOnlyList<OpenIncidentDto> ordered = results
            .OrderByDescending(r => r.Severity == IncidentSeverity.Critical.ToString())
            .ThenByDescending(r => r.OpenedAt)
            .ToList();

        // Success is returned even when every source is empty; the list is then empty, never null.
        return Result<IReadOnlyList<OpenIncidentDto>>.Success(ordered);
    }

    /// <summary>
    /// Maps bad-order severity onto incident severity for bad orders that have no
    /// promoted incident. Bad → Critical; Caution/Defective → Warning; anything else → Info.
    /// </summary>
    private static IncidentSeverity MapBadOrderSeverity(BadOrderSeverity severity) => severity switch
    {
        BadOrderSeverity.Bad => IncidentSeverity.Critical,
        BadOrderSeverity.Caution => IncidentSeverity.Warning,
        BadOrderSeverity.Defective => IncidentSeverity.Warning,
        _ => IncidentSeverity.Info,
    };

    /// <summary>Trims and truncates to <paramref name="max"/> chars.</summary>
    private static string Truncate(string value, int max)
    {
        // Null, empty or whitespace-only input yields an empty string rather than throwing.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var trimmed = value.Trim();
        // For example, a 300-character trimmed description keeps its first 280 characters.
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
