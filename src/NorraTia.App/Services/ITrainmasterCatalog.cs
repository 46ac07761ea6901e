using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Era scorecard, open incidents, and incident detail (hardware alignment §16.4).</summary>
public interface ITrainmasterCatalog
{
    /// <summary>Layouts visible to the operating user (for the era scorecard layout picker).</summary>
    Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scorecards are keyed by layout and era code.
    /// </summary>
    Task<TrainmasterScorecard> GetScorecardAsync(Guid layoutId, string eraCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null territory applies no territory filter.
    /// </summary>
    Task<IReadOnlyList<OpenIncident>> GetOpenIncidentsAsync(Guid layoutId, string eraCode, string? territory, CancellationToken cancellationToken = default);

    /// <summary>HOS takeback-risk crews — scoped by <paramref name="territory"/> when supplied,
    /// else by the caller's operating territory (null for layout staff = whole era).</summary>
    Task<IReadOnlyList<HosRiskCrew>> GetHosRiskCrewsAsync(string eraCode, string? territory, CancellationToken cancellationToken = default);

    /// <summary>
    /// Scoped by layout and, when given, territory. Unlike the calls above, it takes no era.
    /// </summary>
    Task<IReadOnlyList<IncidentHistoryRow>> GetHistoryAsync(Guid layoutId, string? territory, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<IncidentThreshold>> GetThresholdsAsync(string eraCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The incident is addressed by its source kind and source id within a layout, not by incident
    /// id.
    /// </summary>
    Task<IncidentDetail> GetIncidentDetailAsync(string sourceKind, Guid sourceRefId, Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Acknowledge an open incident (hardware alignment §16.4).</summary>
    Task<IncidentWriteResult> AcknowledgeAsync(Guid incidentId, CancellationToken cancellationToken = default);

    /// <summary>Take a handled incident into active response (trainmaster/dispatcher/ops_admin).</summary>
    Task<IncidentWriteResult> BeginResponseAsync(Guid incidentId, CancellationToken cancellationToken = default);

    /// <summary>Escalate to the given ladder role (in_response → acknowledged, re-paged).</summary>
    Task<IncidentWriteResult> EscalateAsync(Guid incidentId, string escalatedToRole, CancellationToken cancellationToken = default);

    /// <summary>Close an incident with a resolution note (state → closed).</summary>
    Task<IncidentWriteResult> ResolveAsync(Guid incidentId, string resolution, CancellationToken cancellationToken = default);

    /// <summary>
    /// Promote an acquisition-failure flood group into a real model incident (email, tray,
    /// Trainmaster, scorecard). Idempotent: repeated promotions return the
    /// existing row. Trainmaster / dispatcher / ops_admin / server_admin roles.
    /// </summary>
    Task<IncidentWriteResult> PromoteAsync(Guid layoutId, string sourceKind, Guid sourceRefId,
        string category, string severity, string title,
        string? territory, string? description,
        CancellationToken cancellationToken = default);
}
