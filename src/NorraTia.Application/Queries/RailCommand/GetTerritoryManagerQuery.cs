/*
 * Builds the territory-manager view of one layout from five database reads: its non-deleted
 * operating sessions, their participants, its dock stations, its controllable track nodes, and a
 * count of all its graph nodes by type. When the tenant service reports a current tenant, each
 * read of sessions and nodes is limited to that organization; when it reports none, no
 * organization filter is applied. Participants are fetched in one batch for all sessions and then
 * split per session in memory. The same participant list also feeds the active-participant total
 * in the single TerritoryManagerDto.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

public class GetTerritoryManagerQuery : IQuery<TerritoryManagerDto>
{
    /// <summary>
    /// The operational layout whose sessions, participants, and dock stations are returned.
    /// Sessions carry their own LayoutId and OrganizationId; participants are joined through
    /// OpsSession so they inherit the same layout/org scoping.
    /// </summary>
    public Guid LayoutId { get; set; }
}

public class GetTerritoryManagerQueryHandler : IQueryHandler<GetTerritoryManagerQuery, TerritoryManagerDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetTerritoryManagerQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<TerritoryManagerDto> HandleAsync(GetTerritoryManagerQuery query, CancellationToken cancellationToken = default)
    {
        // Null means there is no tenant context; the queries below then skip the organization
        // condition rather than returning nothing.
        var tenantId = _tenantService.CurrentTenantId;

        // Newest session first; the session DTOs keep this order because they are projected
        // straight from this list.
        var sessions = await _context.OpsSessions
            .Where(s => s.LayoutId == query.LayoutId
                        && (!tenantId.HasValue || s.OrganizationId == tenantId.Value)
                        && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAtUtc)
            .ToListAsync(cancellationToken);

        var sessionIds = sessions.Select(s => s.Id).ToList();

        // With no sessions the participant query is skipped, so no round trip is spent on an empty
        // Contains. Otherwise one query fetches the participants of every session at once.
        // Participants are scoped only through these session ids, with no organization check of
        // their own.
        var participants = sessionIds.Count == 0
            ? new List<OpsSessionParticipant>()
            : await _context.OpsSessionParticipants
                .Where(p => sessionIds.Contains(p.OpsSessionId) && p.DeletedAt == null)
                .ToListAsync(cancellationToken);

        // Each session takes its own participants out of the shared batch by OpsSessionId; enum
        // fields are sent as their names.
        var sessionDtos = sessions.Select(s => new TerritorySessionDto
        {
            SessionId = s.Id,
            SessionName = s.SessionName,
            Status = s.Status.ToString(),
            StartedAtUtc = s.StartedAtUtc,
            CompletedAtUtc = s.CompletedAtUtc,
            Participants = participants
                .Where(p => p.OpsSessionId == s.Id)
                .Select(p => new TerritoryParticipantDto
                {
                    ParticipantId = p.Id,
                    UserId = p.UserId,
                    DisplayName = p.DisplayName,
                    ParticipantType = p.ParticipantType.ToString(),
                    AuthorityLevel = p.AuthorityLevel.ToString(),
                    IsActive = p.IsActive,
                    JoinedAtUtc = p.JoinedAtUtc,
                    LeftAtUtc = p.LeftAtUtc
                })
                .ToList()
        }).ToList();

        // The tenant and soft-delete conditions are added to the IQueryable before ToListAsync, so
        // all of them reach the database; the DTO projection then runs in memory.
        var docksQuery = _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && n.NodeType == GraphNodeType.DockStation);
        if (tenantId.HasValue)
            docksQuery = docksQuery.Where(n => n.OrganizationId == tenantId.Value);
        docksQuery = docksQuery.Where(n => n.DeletedAt == null);

        var docks = (await docksQuery.ToListAsync(cancellationToken))
            .Select(n => new TerritoryGraphNodeDto
            {
                NodeId = n.Id,
                Name = n.Name,
                NodeType = n.NodeType.ToString(),
                GridX = n.GridX,
                GridY = n.GridY
            })
            .ToList();

        // Controllable track hardware: switches, crossings, crossovers, wyes, turntables —
        // i.e. turnouts plus the full-auto variants (TRD019).
        var controllableTypes = new[]
        {
            GraphNodeType.Switch90,
            GraphNodeType.SwitchLeft,
            GraphNodeType.SwitchRight,
            GraphNodeType.DoubleSlip,
            GraphNodeType.CrossingSignal,
            GraphNodeType.WyeCrossover,
            GraphNodeType.FullAutoTurnout,
            GraphNodeType.FullAutoMachine,
            GraphNodeType.Turntable
        };

        // Built the same way as the dock query, except that the node type must be one of
        // controllableTypes, which the provider turns into a set-membership test.
        var controllableQuery = _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && controllableTypes.Contains(n.NodeType));
        if (tenantId.HasValue)
            controllableQuery = controllableQuery.Where(n => n.OrganizationId == tenantId.Value);
        controllableQuery = controllableQuery.Where(n => n.DeletedAt == null);

        var controllableNodes = (await controllableQuery.ToListAsync(cancellationToken))
            .Select(n => new TerritoryGraphNodeDto
            {
                NodeId = n.Id,
                Name = n.Name,
                NodeType = n.NodeType.ToString(),
                GridX = n.GridX,
                GridY = n.GridY
            })
            .ToList();

        // Layout "type" is derived from what the validated graph contains — the layout
        // entity itself stores no semantic type.
        var countsQuery = _context.LayoutGraphNodes.Where(n => n.LayoutId == query.LayoutId && n.DeletedAt == null);
        if (tenantId.HasValue)
            countsQuery = countsQuery.Where(n => n.OrganizationId == tenantId.Value);

        // Grouping and counting run in the database and return one row for each node type present;
        // a type with no nodes gets no row.
        var nodeCounts = await countsQuery.GroupBy(n => n.NodeType)
            .Select(g => new { NodeType = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Summing the matching rows gives zero for absent types. For example, rows Switch90=3,
        // SwitchLeft=2 and Turntable=1 give Turnouts 5, Turntables 1 and DockStations 0. The
        // Turnouts set is not the controllable set: it adds TURNOUT and leaves out CrossingSignal,
        // FullAutoMachine and Turntable. ActiveParticipants counts IsActive participants across
        // all of the layout's sessions, whatever their status.
        return new TerritoryManagerDto
        {
            LayoutId = query.LayoutId,
            Sessions = sessionDtos,
            Docks = docks,
            ControllableNodes = controllableNodes,
            LayoutCounts = new LayoutTypeCountsDto
            {
                Turnouts = nodeCounts.Where(n => n.NodeType is GraphNodeType.Switch90 or GraphNodeType.SwitchLeft or GraphNodeType.SwitchRight or GraphNodeType.DoubleSlip or GraphNodeType.WyeCrossover or GraphNodeType.FullAutoTurnout or GraphNodeType.TURNOUT).Sum(n => n.Count),
                Turntables = nodeCounts.Where(n => n.NodeType == GraphNodeType.Turntable).Sum(n => n.Count),
                DockStations = nodeCounts.Where(n => n.NodeType == GraphNodeType.DockStation).Sum(n => n.Count)
            },
            ActiveParticipants = participants.Count(p => p.IsActive)
        };
    }
}
