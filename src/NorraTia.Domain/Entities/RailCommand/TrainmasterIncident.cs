using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Canonical, lifecycle-tracked record of a railroad/route/operational disruption that
/// Trainmaster is being asked to coordinate around (EC-14). The catalogue counterpart to
/// the transient map highlight (<see cref="TrainmasterIncidentSourceKind.MapIncidentMarker"/>)
/// — <see cref="TrainmasterIncident"/> has a lifecycle (open → acknowledged → in-response →
/// resolved/escalated), a severity, and a single optional source reference when it was
/// promoted from existing evidence.
/// </summary>
public class TrainmasterIncident : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>Which template this incident is scoped to — the granularity a dispatcher sees.</summary>
    public Guid LayoutId { get; private set; }

    public string Title { get; private set; } = string.Empty;

    /// <summary>Free-text label for the affected corridor/territory (e.g. "Pusher — Iron Range") — display/filter only, no enforced link to a layout subgraph in this stage.</summary>
    public string? Territory { get; private set; }

    public TrainmasterIncidentCategory Category { get; private set; }
    public TrainmasterIncidentStatus Status { get; private set; }

    /// <summary>Dispatcher-facing urgency: the operational-impact rating of the reported situation.</summary>
    public IncidentSeverity Severity { get; private set; }

    public TrainmasterIncidentSourceKind SourceKind { get; private set; }

    /// <summary>The originating EC-12/EC-13/EC-14 row when promoted from existing evidence; <c>null</c> for a manually-reported incident. No enforced FK — the target is one of several entity types depending on <see cref="SourceKind"/>.</summary>
    public Guid? SourceRefId { get; private set; }

    public string? Description { get; private set; }

    // ─── Lifecycle timestamps and actors ──────────────────────────────────────

    public DateTime OpenedAt { get; private set; }
    public DateTime? AcknowledgedAt { get; private set; }
    public DateTime? ResponseStartedAt { get; private set; }
    public DateTime? ResolvedAt { get; private set; }

    public Guid? OpenedByUserId { get; private set; }
    /// <summary>The dispatcher-in-scope who acknowledged the incident — distinct from <see cref="OpenedByUserId"/>.</summary>
    public Guid? AcknowledgedByUserId { get; private set; }

    /// <summary>Role the incident is escalated to when the responsible dispatcher cannot act. Null until <see cref="TrainmasterIncidentStatus.Escalated"/> is reached.</summary>
    public string? EscalatedToRole { get; private set; }

    public Guid? ResolvedByUserId { get; private set; }
    public string? Resolution { get; private set; }

    // ─── EF Core constructor ───────────────────────────────────────────────────

    private TrainmasterIncident() { }

    // ─── Factories ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Reports a brand-new, manually-entered incident (no derived evidence behind it) at status
    /// <see cref="TrainmasterIncidentStatus.Open"/>.
    /// </summary>
    public static TrainmasterIncident CreateManual(
        Guid organizationId,
        Guid layoutId,
        TrainmasterIncidentCategory category,
        IncidentSeverity severity,
        string title,
        string? territory = null,
        string? description = null,
        DateTime? openedAt = null,
        Guid? openedByUserId = null,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required", nameof(layoutId));

        return Build(
            organizationId, layoutId, category, severity, title, territory, description,
            TrainmasterIncidentSourceKind.Manual, sourceRefId: null, openedAt, openedByUserId,
            createdBy);
    }

    /// <summary>
    /// Promotes a derived piece of Trainmaster evidence (a
    /// <see cref="TrainmasterIncidentSourceKind.RouteBlockageDetection"/>,
    /// <see cref="TrainmasterIncidentSourceKind.PredictionClearBlockage"/>, or
    /// <see cref="TrainmasterIncidentSourceKind.MapIncidentMarker"/>) into a canonical incident.
    /// Because promotion is an explicit human/rules-engine act (the engines recommend, the human
    /// releases), the incident is created already at <see cref="TrainmasterIncidentStatus.Acknowledged"/>
    /// with <see cref="AcknowledgedByUserId"/> — the promoting caller — captured directly, rather
    /// than waiting for a second call just to acknowledge a record the caller just deliberately created.
    /// </summary>
    public static TrainmasterIncident PromoteFromSource(
        Guid organizationId,
        Guid layoutId,
        TrainmasterIncidentSourceKind sourceKind,
        Guid sourceRefId,
        TrainmasterIncidentCategory category,
        IncidentSeverity severity,
        string title,
        string? territory = null,
        string? description = null,
        Guid? acknowledgedByUserId = null,
        DateTime? openedAt = null,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required", nameof(layoutId));
        if (sourceKind == TrainmasterIncidentSourceKind.Manual)
            throw new ArgumentException("Promotion requires a derived SourceKind, not Manual.", nameof(sourceKind));
        if (sourceRefId == Guid.Empty)
            throw new ArgumentException("SourceRefId is required when promoting a derived incident.", nameof(sourceRefId));

        // OpenedByUserId is left null for promoted incidents; the promoting caller is recorded
        // only as the acknowledger.
        var incident = Build(
            organizationId, layoutId, category, severity, title, territory, description,
            sourceKind, sourceRefId, openedAt, openedByUserId: null, createdBy);

        // The acknowledgement time is always the current clock, not openedAt, so a backdated
        // openedAt leaves AcknowledgedAt after it and the two are never equal unless openedAt is
        // omitted.
        var now = DateTime.UtcNow;
        incident.Status = TrainmasterIncidentStatus.Acknowledged;
        incident.AcknowledgedAt = now;
        incident.AcknowledgedByUserId = acknowledgedByUserId;
        return incident;
    }

    private static TrainmasterIncident Build(
        Guid organizationId,
        Guid layoutId,
        TrainmasterIncidentCategory category,
        IncidentSeverity severity,
        string title,
        string? territory,
        string? description,
        TrainmasterIncidentSourceKind sourceKind,
        Guid? sourceRefId,
        DateTime? openedAt,
        Guid? openedByUserId,
        string? createdBy)
    {
        var now = openedAt ?? DateTime.UtcNow;
        // A caller may backdate openedAt freely but may run ahead of the server clock by at most 5
        // minutes, to allow for clock skew.
        if (now > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OpenedAt cannot be more than 5 minutes in the future", nameof(openedAt));

        return new TrainmasterIncident
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Category = category,
            Severity = severity,
            Status = TrainmasterIncidentStatus.Open,
            SourceKind = sourceKind,
            SourceRefId = sourceRefId,
            Title = NormaliseTitle(title),
            Territory = NormaliseTerritory(territory),
            Description = NormaliseText(description, nameof(description)),
            OpenedAt = now,
            OpenedByUserId = openedByUserId,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    // ─── Lifecycle transitions ─────────────────────────────────────────────────

    /// <summary>Open → Acknowledged. The dispatcher-in-scope has accepted responsibility for the incident.</summary>
    public void Acknowledge(Guid? userId = null, DateTime? acknowledgedAt = null)
    {
        if (Status != TrainmasterIncidentStatus.Open)
            throw new InvalidOperationException($"Only an Open incident may be acknowledged; current status is {Status}");

        Status = TrainmasterIncidentStatus.Acknowledged;
        AcknowledgedAt = ValidateTimestamp(acknowledgedAt, nameof(acknowledgedAt));
        AcknowledgedByUserId = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Open/Acknowledged → InResponse. Resolution work is actively underway.</summary>
    public void BeginResponse(DateTime? startedAt = null)
    {
        // Acknowledgement is optional: response may start straight from Open, leaving
        // AcknowledgedAt and AcknowledgedByUserId null.
        if (Status is not (TrainmasterIncidentStatus.Open or TrainmasterIncidentStatus.Acknowledged))
            throw new InvalidOperationException($"Only an Open/Acknowledged incident may begin response; current status is {Status}");

        Status = TrainmasterIncidentStatus.InResponse;
        ResponseStartedAt = ValidateTimestamp(startedAt, nameof(startedAt));
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Any non-terminal → Resolved. <paramref name="resolution"/> captures the chosen strategy/outcome.</summary>
    public void Resolve(string? resolution = null, Guid? resolvedByUserId = null, DateTime? resolvedAt = null)
    {
        // Resolved and Escalated are both terminal, so neither can follow the other and a terminal
        // incident cannot be reopened here.
        if (IsTerminal)
            throw new InvalidOperationException($"Cannot resolve an incident already in terminal status {Status}");

        Status = TrainmasterIncidentStatus.Resolved;
        ResolvedAt = ValidateTimestamp(resolvedAt, nameof(resolvedAt));
        ResolvedByUserId = resolvedByUserId;
        Resolution = NormaliseText(resolution, nameof(resolution));
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Any non-terminal → Escalated. <paramref name="escalatedToRole"/> names who now owns it.</summary>
    public void Escalate(string escalatedToRole, DateTime? escalatedAt = null)
    {
        if (IsTerminal)
            throw new InvalidOperationException($"Cannot escalate an incident already in terminal status {Status}");
        // Whitespace-only roles are rejected; the stored role is trimmed.
        if (string.IsNullOrWhiteSpace(escalatedToRole))
            throw new ArgumentException("EscalatedToRole is required", nameof(escalatedToRole));

        Status = TrainmasterIncidentStatus.Escalated;
        EscalatedToRole = escalatedToRole.Trim();
        // Escalation reuses ResolvedAt as its closing time, so ResolutionMinutes is also reported
        // for escalated incidents.
        ResolvedAt = ValidateTimestamp(escalatedAt, nameof(escalatedAt));
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Edits the free-text description/territory.</summary>
    public void UpdateDetails(string? description = null, string? territory = null)
    {
        // Both fields are replaced, not merged: omitting an argument clears that field, and blank
        // text also clears it.
        Description = NormaliseText(description, nameof(description));
        Territory = NormaliseTerritory(territory);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Escalated counts as terminal, so an escalated incident accepts no further transitions on
    /// this entity.
    /// </summary>
    public bool IsTerminal => Status is TrainmasterIncidentStatus.Resolved or TrainmasterIncidentStatus.Escalated;

    /// <summary>Minutes between <see cref="OpenedAt"/> and <see cref="ResolvedAt"/>, or <c>null</c> while still unresolved. A derived metric — not persisted.</summary>
    public double? ResolutionMinutes => ResolvedAt.HasValue
        ? (ResolvedAt.Value - OpenedAt).TotalMinutes
        : null;

    private DateTime ValidateTimestamp(DateTime? value, string paramName)
    {
        var timestamp = value ?? DateTime.UtcNow;
        if (timestamp > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException($"{paramName} cannot be more than 5 minutes in the future", paramName);
        // Every lifecycle timestamp must fall at or after OpenedAt; a backdated acknowledgement or
        // resolution earlier than the opening time is rejected.
        if (timestamp < OpenedAt)
            throw new ArgumentException($"{paramName} cannot precede OpenedAt", paramName);
        return timestamp;
    }

    private static string NormaliseTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));
        var trimmed = title.Trim();
        if (trimmed.Length > 300)
            throw new ArgumentException("Title exceeds 300 characters", nameof(title));
        return trimmed;
    }

    private static string? NormaliseTerritory(string? territory)
    {
        // Blank or whitespace-only territory is stored as null rather than an empty string.
        if (string.IsNullOrWhiteSpace(territory)) return null;
        var trimmed = territory.Trim();
        if (trimmed.Length > 200)
            throw new ArgumentException("Territory exceeds 200 characters", nameof(territory));
        return trimmed;
    }

    private static string? NormaliseText(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        if (trimmed.Length > 2000)
            throw new ArgumentException($"{paramName} exceeds 2000 characters", paramName);
        return trimmed;
    }
}
