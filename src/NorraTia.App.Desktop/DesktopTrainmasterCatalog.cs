/*
 * Backs the trainmaster screens by turning each call into one dispatcher query or command and
 * mapping the reply through TrainmasterMapper. Most reads return null or an empty list when the
 * result reports failure, so callers never see error text from them. Every write goes through
 * ToWriteResult, which keeps the handler's error message or substitutes a per-action fallback.
 * Acting user ids come from the current-user service at call time rather than from the caller.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Commands.RailCommand.Roles;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="ITrainmasterCatalog"/> — dispatches the scorecard + yard-overview queries and maps to view types.</summary>
internal sealed class DesktopTrainmasterCatalog : ITrainmasterCatalog
{
    private readonly IDispatcher _dispatcher;
    private readonly ICurrentUserService _currentUser;
    public DesktopTrainmasterCatalog(IDispatcher dispatcher, ICurrentUserService currentUser) { _dispatcher = dispatcher; _currentUser = currentUser; }

    /// <summary>
    /// Unlike the other reads, the layout query's reply goes straight to the mapper with no success
    /// check.
    /// </summary>
    public async Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
        => TrainmasterMapper.ToLayouts(await _dispatcher.QueryAsync(new GetRcLayoutsQuery(), cancellationToken));

    public async Task<TrainmasterScorecard?> GetScorecardAsync(Guid layoutId, string eraCode, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetTrainmasterScorecardQuery { LayoutId = layoutId, EraCode = eraCode }, cancellationToken);
        // Both success and a non-null value are required, so a successful result carrying no
        // scorecard also yields null.
        return result.IsSuccess && result.Value is not null ? TrainmasterMapper.ToScorecard(result.Value) : null;
    }

    public async Task<IReadOnlyList<OpenIncident>> GetOpenIncidentsAsync(Guid layoutId, string eraCode, string? territory, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(
            new GetOpenIncidentsForTerritoryQuery { LayoutId = layoutId, EraCode = eraCode, Territory = territory }, cancellationToken);
        // A null territory is forwarded unchanged, and on failure the empty array looks the same
        // as having no open incidents.
        return result.IsSuccess ? TrainmasterMapper.ToOpenIncidents(result.Value) : Array.Empty<OpenIncident>();
    }

    public async Task<IReadOnlyList<HosRiskCrew>> GetHosRiskCrewsAsync(string eraCode, string? territory, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(
            new GetHosRiskCrewsQuery { EraCode = eraCode, Territory = territory }, cancellationToken);
        return result.IsSuccess ? TrainmasterMapper.ToHosRiskCrews(result.Value) : Array.Empty<HosRiskCrew>();
    }

    public async Task<IReadOnlyList<IncidentHistoryRow>> GetHistoryAsync(Guid layoutId, string? territory, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(
            new GetIncidentHistoryForTerritoryQuery { LayoutId = layoutId, Territory = territory }, cancellationToken);
        return result.IsSuccess ? TrainmasterMapper.ToHistory(result.Value) : Array.Empty<IncidentHistoryRow>();
    }

    /// <summary>
    /// A null era code is passed through to the query unchanged.
    /// </summary>
    public async Task<IReadOnlyList<IncidentThreshold>> GetThresholdsAsync(string? eraCode, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetIncidentThresholdsQuery { EraCode = eraCode }, cancellationToken);
        return result.IsSuccess ? TrainmasterMapper.ToThresholds(result.Value) : Array.Empty<IncidentThreshold>();
    }

    public async Task<IncidentDetail?> GetIncidentDetailAsync(string sourceKind, Guid sourceRefId, Guid layoutId, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetIncidentDetailQuery { SourceKind = sourceKind, SourceRefId = sourceRefId, LayoutId = layoutId }, cancellationToken);
        return result.IsSuccess && result.Value is not null ? TrainmasterMapper.ToDetail(result.Value) : null;
    }

    /// <summary>
    /// The acknowledging user is stamped from the current-user service rather than supplied by the
    /// caller.
    /// </summary>
    public async Task<IncidentWriteResult> AcknowledgeAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(
            new AcknowledgeIncidentCommand { IncidentId = incidentId, AcknowledgedByUserId = _currentUser.UserId }, cancellationToken),
            "Couldn't acknowledge the incident.");

    /// <summary>
    /// Only the incident id is sent, so no user id is attached to this transition.
    /// </summary>
    public async Task<IncidentWriteResult> BeginResponseAsync(Guid incidentId, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(new BeginIncidentResponseCommand { IncidentId = incidentId }, cancellationToken),
            "Couldn't begin response on the incident.");

    public async Task<IncidentWriteResult> EscalateAsync(Guid incidentId, string escalatedToRole, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(
            new EscalateIncidentCommand { IncidentId = incidentId, EscalatedToRole = escalatedToRole }, cancellationToken),
            "Couldn't escalate the incident.");

    /// <summary>
    /// Blank or whitespace-only resolution text is turned into null before sending, so "  " and
    /// null reach the handler identically.
    /// </summary>
    public async Task<IncidentWriteResult> ResolveAsync(Guid incidentId, string? resolution, CancellationToken cancellationToken = default)
        => ToWriteResult(await _dispatcher.SendAsync(
            new ResolveIncidentCommand { IncidentId = incidentId, Resolution = string.IsNullOrWhiteSpace(resolution) ? null : resolution, ResolvedByUserId = _currentUser.UserId }, cancellationToken),
            "Couldn't resolve the incident.");

    /// <summary>
    /// A source kind that fails to parse, or that parses to None, rejects the promotion before
    /// anything is dispatched. The current user is recorded as the acknowledger of the promoted
    /// incident.
    /// </summary>
    public async Task<IncidentWriteResult> PromoteAsync(Guid layoutId, string sourceKind, Guid sourceRefId, string category, string severity,
        string title, string territory, string? description, CancellationToken cancellationToken = default)
    {
        // The view model passes Enum.ToString() values; Parse back to the typed enums (case-insensitive).
        if (!Enum.TryParse<TrainmasterIncidentSourceKind>(sourceKind, true, out var kind) || kind == TrainmasterIncidentSourceKind.None)
            return IncidentWriteResult.Fail("This row cannot be promoted.");
        // Unrecognised category text falls back to Other and unrecognised severity to Info instead
        // of failing, so "Severe!" becomes Info; only the source kind is strict. TryParse also
        // accepts numeric strings, even values not defined in the enum.
        var cat = Enum.TryParse<TrainmasterIncidentCategory>(category, true, out var c) ? c : TrainmasterIncidentCategory.Other;
        var sev = Enum.TryParse<IncidentSeverity>(severity, true, out var s) ? s : IncidentSeverity.Info;

        return ToWriteResult(await _dispatcher.SendAsync(new PromoteIncidentFromSourceCommand
        {
            LayoutId = layoutId,
            SourceKind = kind,
            SourceRefId = sourceRefId,
            Category = cat,
            Severity = sev,
            Title = title,
            Territory = territory,
            Description = description,
            AcknowledgedByUserId = _currentUser.UserId,
        }, cancellationToken), "Couldn't promote the incident.");
    }

    /// <summary>
    /// The handler's error text is preferred, and the fallback applies only when Error is null; an
    /// empty error string is kept as is.
    /// </summary>
    private static IncidentWriteResult ToWriteResult(Result<IncidentActionResult> result, string fallback)
        => result.IsSuccess ? IncidentWriteResult.Ok() : IncidentWriteResult.Fail(result.Error ?? fallback);
}
