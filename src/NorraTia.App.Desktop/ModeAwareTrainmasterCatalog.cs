/*
 * Routes every Trainmaster console call to one of two ITrainmasterCatalog implementations, picked
 * again on each call by whether the briefcase reports a mounted snapshot. Nothing is cached, so
 * mounting or unmounting between two calls sends them to different catalogs. Each method forwards
 * its arguments unchanged and returns the chosen catalog's Task without awaiting it, so results,
 * nulls and exceptions come straight from that catalog.
 */
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Operational scope (spec p.74) for the Trainmaster console: alerts + scorecard + history reads against the on-disk shadow snapshot when mounted, live otherwise.</summary>
internal sealed class ModeAwareTrainmasterCatalog : ITrainmasterCatalog
{
    /// <summary>
    /// Read on every call through Active; its IsMounted flag is the only state this class consults.
    /// </summary>
    private readonly IBriefcaseContext _briefcase;
    /// <summary>
    /// Receives every call, reads and writes alike, while IsMounted is false.
    /// </summary>
    private readonly ITrainmasterCatalog _online;
    /// <summary>
    /// Receives every call, including the incident writes below, while IsMounted is true.
    /// </summary>
    private readonly ITrainmasterCatalog _offline;

    public ModeAwareTrainmasterCatalog(IBriefcaseContext briefcase, ITrainmasterCatalog online, ITrainmasterCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Evaluated on each member access rather than stored, so a call already forwarded keeps
    /// running against the catalog it started on even if the mode flips before it completes.
    /// </summary>
    private ITrainmasterCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
        => Active.ListLayoutsAsync(cancellationToken);

    public Task<TrainmasterScorecard> GetScorecardAsync(Guid layoutId, string eraCode, CancellationToken cancellationToken = default)
        => Active.GetScorecardAsync(layoutId, eraCode, cancellationToken);

    public Task<IReadOnlyList<OpenIncident>> GetOpenIncidentsAsync(Guid layoutId, string eraCode, string? territory, CancellationToken cancellationToken = default)
        => Active.GetOpenIncidentsAsync(layoutId, eraCode, territory, cancellationToken);

    public Task<IReadOnlyList<HosRiskCrew>> GetHosRiskCrewsAsync(string eraCode, string? territory, CancellationToken cancellationToken = default)
        => Active.GetHosRiskCrewsAsync(eraCode, territory, cancellationToken);

    public Task<IReadOnlyList<IncidentHistoryRow>> GetHistoryAsync(Guid layoutId, string? territory, CancellationToken cancellationToken = default)
        => Active.GetHistoryAsync(layoutId, territory, cancellationToken);

    public Task<IReadOnlyList<IncidentThreshold>> GetThresholdsAsync(string eraCode, CancellationToken cancellationToken = default)
        => Active.GetThresholdsAsync(eraCode, cancellationToken);

    public Task<IncidentDetail?> GetIncidentDetailAsync(string sourceKind, Guid sourceRefId, Guid layoutId, CancellationToken cancellationToken = default)
        => Active.GetIncidentDetailAsync(sourceKind, sourceRefId, layoutId, cancellationToken);

    /// <summary>
    /// The writes route through Active like the reads, so while the snapshot is mounted an
    /// acknowledgement goes to the offline catalog and its IncidentWriteResult is whatever that
    /// catalog returns.
    /// </summary>
    public Task<IncidentWriteResult> AcknowledgeAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => Active.AcknowledgeAsync(incidentId, cancellationToken);

    public Task<IncidentWriteResult> BeginResponseAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => Active.BeginResponseAsync(incidentId, cancellationToken);

    public Task<IncidentWriteResult> EscalateAsync(Guid incidentId, string escalatedToRole, CancellationToken cancellationToken = default)
        => Active.EscalateAsync(incidentId, escalatedToRole, cancellationToken);

    public Task<IncidentWriteResult> ResolveAsync(Guid incidentId, string? resolution, CancellationToken cancellationToken = default)
        => Active.ResolveAsync(incidentId, resolution, cancellationToken);

    /// <summary>
    /// All eight arguments and the token are forwarded in the same order; category, severity and
    /// title are all strings, so the compiler would not catch two of them being swapped here.
    /// </summary>
    public Task<IncidentWriteResult> PromoteAsync(Guid layoutId, string sourceKind, Guid sourceRefId, string category, string severity, string title, string? territory, string? description, CancellationToken cancellationToken = default)
        => Active.PromoteAsync(layoutId, sourceKind, sourceRefId, category, severity, title, territory, description, cancellationToken);
}
