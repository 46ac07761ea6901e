/*
 * Resolves one incident for the current tenant, either from a stored incident row or by building a
 * read-only view from an upstream record. The handler checks the tenant, parses the source kind,
 * then looks up Manual incidents by their own id. Other kinds are matched on source kind and
 * source reference, falling back to a resolver that reads bad orders, crew assignments or
 * operations events. Every query is tenant-filtered and untracked. Derived results carry no
 * incident id, are marked not promoted and always report status Open.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Resolves a single incident (persisted or live-derived) by its source pair.
/// Powers the incident-detail / race-timeline page.
///
/// `sourceKind` — one of `Manual | AlertRule | BadOrder | HosViolation | OperationsEvent`.
/// For persisted Manual: pass the `TrainmasterIncident.Id` as `sourceRefId`.
/// For live-derived Bad Order / HOS Violation / Operations Event: pass the
/// upstream domain entity id (BadOrder.Id / CrewAssignment.Id / OperationsEvent.Id).
/// </summary>

public class GetIncidentDetailQueryHandler
    : IQueryHandler<GetIncidentDetailQuery, Result<IncidentDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetIncidentDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IncidentDetailDto>> HandleAsync(
        GetIncidentDetailQuery query, CancellationToken cancellationToken = default)
    {
        // Guid.Empty is treated as a missing tenant, so no query runs without a real organization
        // to filter on.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<IncidentDetailDto>.Failure("No tenant context");
        // Enum.TryParse is case-sensitive here and also accepts numeric strings. A value like "99"
        // parses successfully but matches no resolver arm below, so it ends as "Incident not
        // found" rather than an unknown-kind failure. A null SourceKind makes TryParse return
        // false.
        if (!Enum.TryParse<TrainmasterIncidentSourceKind>(query.SourceKind, out var sourceKind))
            return Result<IncidentDetailDto>.Failure(
                $"Unknown SourceKind '{query.SourceKind}'");

        // Manual is always persisted; the caller passes the Incident.Id directly.
        if (sourceKind == TrainmasterIncidentSourceKind.Manual)
        {
            // For Manual the reference is compared with the incident's own Id column, not its
            // SourceRefId, and soft-deleted rows are excluded.
            var manual = await FindPersistedByIdAsync(organizationId, query.SourceRefId, cancellationToken);
            return manual is null
                ? Result<IncidentDetailDto>.Failure("Incident not found")
                : Result<IncidentDetailDto>.Success(ProjectPersisted(manual));
        }

        // For everything else, the caller passes SourceRefId = upstream entity id.
        // Look for a persisted promotion first; fall back to live derivation.
        var persisted = await _context.TrainmasterIncidents
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.OrganizationId == organizationId
                                   && i.DeletedAt == null
                                   && i.SourceKind == sourceKind
                                   && i.SourceRefId == query.SourceRefId,
                                 cancellationToken);
        // A stored promotion takes precedence over live data. Once an upstream item is promoted,
        // the page shows its recorded lifecycle fields instead of a freshly derived view.
        if (persisted is not null)
            return Result<IncidentDetailDto>.Success(ProjectPersisted(persisted));

        // Only the matching arm's resolver is awaited. Any parsed kind without an arm yields null,
        // so it is reported as not found unless a stored row matched above.
        IncidentDetailDto? derived = sourceKind switch
        {
            TrainmasterIncidentSourceKind.BadOrder =>
                await ResolveBadOrderAsync(organizationId, query, cancellationToken),
            TrainmasterIncidentSourceKind.HosViolation =>
                await ResolveHosAsync(organizationId, query, cancellationToken),
            TrainmasterIncidentSourceKind.OperationsEvent =>
                await ResolveOpsEventAsync(organizationId, query, cancellationToken),
            _ => null,
        };

        // All three failure paths return a Result failure rather than throwing, so callers must
        // check the result.
        return derived is null
            ? Result<IncidentDetailDto>.Failure("Incident not found")
            : Result<IncidentDetailDto>.Success(derived);
    }

    /// <summary>
    /// Soft-deleted incidents are excluded, so a deleted Manual incident resolves as not found.
    /// </summary>
    private Task<TrainmasterIncident?> FindPersistedByIdAsync(
        Guid orgId, Guid id, CancellationToken ct)
        => _context.TrainmasterIncidents
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.OrganizationId == orgId
                                   && i.DeletedAt == null
                                   && i.Id == id,
                                 ct);

    private async Task<IncidentDetailDto?> ResolveBadOrderAsync(
        Guid orgId, GetIncidentDetailQuery q, CancellationToken ct)
    {
        var bo = await _context.BadOrders
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.OrganizationId == orgId
                                   && x.DeletedAt == null
                                   && x.Id == q.SourceRefId,
                                 ct);
        if (bo is null) return null;
        // LayoutId is copied from the query rather than the bad order, and the status is fixed at
        // Open whatever state the bad order is in.
        return new IncidentDetailDto
        {
            IncidentId = null,
            SourceRefId = bo.Id,
            SourceKind = TrainmasterIncidentSourceKind.BadOrder.ToString(),
            LayoutId = q.LayoutId,
            Category = TrainmasterIncidentCategory.DefectDetection.ToString(),
            Status = TrainmasterIncidentStatus.Open.ToString(),
            Severity = MapBadOrderSeverity(bo.Severity).ToString(),
            Title = $"Bad order: {bo.DefectDescription}",
            Description = bo.DefectDescription,
            OpenedAt = bo.CreatedAt,
            IsPromoted = false,
        };
    }

    private async Task<IncidentDetailDto?> ResolveHosAsync(
        Guid orgId, GetIncidentDetailQuery q, CancellationToken ct)
    {
        // The projection fetches only the id, the assignment time and the crew member's name
        // through the navigation, instead of loading whole entities.
        var c = await _context.CrewAssignments
            .AsNoTracking()
            .Where(x => x.OrganizationId == orgId
                     && x.DeletedAt == null
                     && x.Id == q.SourceRefId)
            .Select(x => new { x.Id, x.AssignedAtUtc, CrewName = x.CrewMember.Name })
            .FirstOrDefaultAsync(ct);
        if (c is null) return null;
        // Elapsed time is measured against the current UTC clock, so the title changes between
        // calls. For example, an assignment 200 minutes old gives 3.33 hours, shown as 3.3h.
        var minutes = (DateTime.UtcNow - c.AssignedAtUtc).TotalMinutes;
        return new IncidentDetailDto
        {
            IncidentId = null,
            SourceRefId = c.Id,
            SourceKind = TrainmasterIncidentSourceKind.HosViolation.ToString(),
            LayoutId = q.LayoutId,
            Category = TrainmasterIncidentCategory.ResourceGap.ToString(),
            Status = TrainmasterIncidentStatus.Open.ToString(),
            Severity = IncidentSeverity.Major.ToString(),
            Title = $"HOS risk: {c.CrewName} on duty {Math.Round(minutes / 60.0, 1)}h",
            Description = null,
            OpenedAt = c.AssignedAtUtc,
            IsPromoted = false,
        };
    }

    private async Task<IncidentDetailDto?> ResolveOpsEventAsync(
        Guid orgId, GetIncidentDetailQuery q, CancellationToken ct)
    {
        // Unlike the other resolvers, this lookup filters only on organization and id. The layout
        // is taken from the event itself below.
        var ev = await _context.OperationsEvents
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.OrganizationId == orgId
                                   && x.Id == q.SourceRefId,
                                 ct);
        if (ev is null) return null;
        // Only Injury maps to External; every other event type is categorised as WeatherImpact.
        var category = ev.EventType == Domain.Enums.RailCommand.OperationsEventType.Injury
            ? TrainmasterIncidentCategory.External
            : TrainmasterIncidentCategory.WeatherImpact;
        // Severity is Critical only for Derailment and Minor for everything else, including
        // Injury. The raw DataJson string is passed through as the description.
        return new IncidentDetailDto
        {
            IncidentId = null,
            SourceRefId = ev.Id,
            SourceKind = TrainmasterIncidentSourceKind.OperationsEvent.ToString(),
            LayoutId = ev.LayoutId,
            Category = category.ToString(),
            Status = TrainmasterIncidentStatus.Open.ToString(),
            Severity = (ev.EventType == Domain.Enums.RailCommand.OperationsEventType.Derailment
                ? IncidentSeverity.Critical : IncidentSeverity.Minor).ToString(),
            Title = $"{ev.EventType} event",
            Description = ev.DataJson,
            OpenedAt = ev.CreatedAt,
            IsPromoted = false,
        };
    }

    /// <summary>
    /// Only persisted incidents supply territory, lifecycle timestamps, escalation and resolution
    /// data. SourceRefId falls back to the incident's own Id when none is stored, so a Manual
    /// incident can be requested again with the returned reference.
    /// </summary>
    private static IncidentDetailDto ProjectPersisted(TrainmasterIncident i) => new()
    {
        IncidentId = i.Id,
        SourceRefId = i.SourceRefId ?? i.Id,
        SourceKind = i.SourceKind.ToString(),
        LayoutId = i.LayoutId,
        Territory = i.Territory,
        Category = i.Category.ToString(),
        Status = i.Status.ToString(),
        Severity = i.Severity.ToString(),
        Title = i.Title,
        Description = i.Description,
        OpenedAt = i.OpenedAt,
        AcknowledgedAt = i.AcknowledgedAt,
        ResponseStartedAt = i.ResponseStartedAt,
        ResolvedAt = i.ResolvedAt,
        EscalatedToRole = i.EscalatedToRole,
        Resolution = i.Resolution,
        ResolutionMinutes = i.ResolutionMinutes,
        IsPromoted = true,
    };

    /// <summary>
    /// Medium collapses into Major, so the four-level result has no Medium. Critical stays
    /// Critical, and any other value, including unlisted ones, becomes Minor.
    /// </summary>
    private static IncidentSeverity MapBadOrderSeverity(Domain.Entities.BadOrderSeverity severity)
        => severity switch
        {
            Domain.Entities.BadOrderSeverity.Critical => IncidentSeverity.Critical,
            Domain.Entities.BadOrderSeverity.Major => IncidentSeverity.Major,
            Domain.Entities.BadOrderSeverity.Medium => IncidentSeverity.Major,
            _ => IncidentSeverity.Minor
        };
}
