/*
 * Three sealed, immutable records carry incident and crew data as init-only properties and hold no
 * logic. Each value is set through an object initializer when the record is built, and records
 * compare by value.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.RailCommand.Roles
{
    /// <summary>
    /// Projection for the Dispatcher open-incident queue.
    /// </summary>
    public sealed record OpenIncidentDto
    {
        public Guid? IncidentId { get; init; }
        public Guid SourceRefId { get; init; }
        public string SourceKind { get; init; } = string.Empty;
        public Guid LayoutId { get; init; }
        /// <summary>
        /// Territory and Description have no default, so they stay null when the initializer omits
        /// them, unlike the other strings, which default to empty.
        /// </summary>
        public string Territory { get; init; }
        public string Category { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string Severity { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; }
        public DateTime OpenedAt { get; init; }
        public bool IsPromoted { get; init; }
    }

    /// <summary>
    /// Single-incident detail.
    /// </summary>
    public sealed record IncidentDetailDto
    {
        /// <summary>
        /// This repeats the queue fields and adds the nullable lifecycle fields below, which stay
        /// null until a value is supplied.
        /// </summary>
        public Guid? IncidentId { get; init; }
        public Guid SourceRefId { get; init; }
        public string SourceKind { get; init; } = string.Empty;
        public Guid LayoutId { get; init; }
        public string Territory { get; init; }
        public string Category { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string Severity { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; }
        public DateTime OpenedAt { get; init; }
        public DateTime? AcknowledgedAt { get; init; }
        public DateTime? ResponseStartedAt { get; init; }
        public DateTime? ResolvedAt { get; init; }
        public string? EscalatedToRole { get; init; }
        public string? Resolution { get; init; }
        /// <summary>
        /// ResolutionMinutes is stored as given and is not derived here from OpenedAt and
        /// ResolvedAt, so it can disagree with them.
        /// </summary>
        public double? ResolutionMinutes { get; init; }
        public bool IsPromoted { get; init; }
    }

    /// <summary>
    /// Projection for the Planner HOS risk feed — one row per crew member
    /// currently on shift, with the accumulated on-duty time, the risk level
    /// and the territories the crew member is qualified for.
    /// </summary>
    public sealed record HosRiskCrewDto
    {
        public Guid CrewAssignmentId { get; init; }
        public Guid CrewMemberId { get; init; }
        public string CrewName { get; init; } = string.Empty;
        public string Callsign { get; init; } = string.Empty;
        public Guid TrainId { get; init; }
        public DateTime OnDutySinceUtc { get; init; }
        /// <summary>
        /// OnDutyMinutes is stored as given and is not computed here from OnDutySinceUtc.
        /// </summary>
        public double OnDutyMinutes { get; init; }
        public string RiskLevel { get; init; } = string.Empty;
        /// <summary>
        /// The collection expression makes the default an empty list, so the property is not null
        /// when the initializer omits it.
        /// </summary>
        public IReadOnlyList<string> QualifiedTerritories { get; init; } = [];
    }
}
