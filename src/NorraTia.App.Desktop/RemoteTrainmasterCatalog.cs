/*
 * Satisfies the trainmaster catalog contract without reaching any backend or engine. Each query
 * completes synchronously with an empty list or null, and each incident write completes with a
 * failed result carrying one shared message. No state is kept and no call order matters, so any
 * member can be called at any time. Callers must treat empty or null results as a normal outcome,
 * not as an error.
 */
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop implementation of <see cref="ITrainmasterCatalog"/> for cloud mode.
/// Trainmaster operations run on the local Tier-A engine, so every read
/// returns an empty payload and every write path returns a
/// "not available in cloud mode" error.
/// </summary>
internal sealed class RemoteTrainmasterCatalog : ITrainmasterCatalog
{
    /// <summary>
    /// One message is reused by all five write methods, so a caller showing the failure text sees
    /// the same wording whichever action was attempted.
    /// </summary>
    private const string Unavailable =
        "Trainmaster ops run on the local Tier-A engine; not available in cloud mode.";

    /// <summary>
    /// Returns an already-completed task over an empty array. The cancellation token is ignored, so
    /// even a cancelled token yields an empty list rather than a cancelled task.
    /// </summary>
    public Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OperatorLayout>>(Array.Empty<OperatorLayout>());

    /// <summary>
    /// Returns null rather than an empty scorecard, so callers need a null check before reading any
    /// scorecard field.
    /// </summary>
    public Task<TrainmasterScorecard?> GetScorecardAsync(
        Guid layoutId, string? eraCode, CancellationToken cancellationToken = default) =>
        Task.FromResult<TrainmasterScorecard?>(null);

    public Task<IReadOnlyList<OpenIncident>> GetOpenIncidentsAsync(
        Guid layoutId, string? eraCode, string? territory,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OpenIncident>>(Array.Empty<OpenIncident>());

    public Task<IReadOnlyList<HosRiskCrew>> GetHosRiskCrewsAsync(
        string? eraCode, string? territory,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<HosRiskCrew>>(Array.Empty<HosRiskCrew>());

    public Task<IReadOnlyList<IncidentHistoryRow>> GetHistoryAsync(
        Guid layoutId, string? territory,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<IncidentHistoryRow>>(Array.Empty<IncidentHistoryRow>());

    public Task<IReadOnlyList<IncidentThreshold>> GetThresholdsAsync(
        string? eraCode, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<IncidentThreshold>>(Array.Empty<IncidentThreshold>());

    /// <summary>
    /// Detail lookup returns null for every source kind and id, so from this result a caller cannot
    /// tell an unknown incident apart from cloud mode.
    /// </summary>
    public Task<IncidentDetail?> GetIncidentDetailAsync(
        string sourceKind, Guid sourceRefId, Guid layoutId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IncidentDetail?>(null);

    /// <summary>
    /// Write paths fail at once without looking at the incident id; even Guid.Empty gets the same
    /// Unavailable failure.
    /// </summary>
    public Task<IncidentWriteResult> AcknowledgeAsync(Guid incidentId, CancellationToken cancellationToken = default) =>
        Task.FromResult(IncidentWriteResult.Fail(Unavailable));

    public Task<IncidentWriteResult> BeginResponseAsync(Guid incidentId, CancellationToken cancellationToken = default) =>
        Task.FromResult(IncidentWriteResult.Fail(Unavailable));

    public Task<IncidentWriteResult> EscalateAsync(
        Guid incidentId, string escalatedToRole, CancellationToken cancellationToken = default) =>
        Task.FromResult(IncidentWriteResult.Fail(Unavailable));

    public Task<IncidentWriteResult> ResolveAsync(
        Guid incidentId, string resolution, CancellationToken cancellationToken = default) =>
        Task.FromResult(IncidentWriteResult.Fail(Unavailable));

    /// <summary>
    /// Promote accepts the full incident description but uses none of its arguments, null territory
    /// and description included, and returns the same failure.
    /// </summary>
    public Task<IncidentWriteResult> PromoteAsync(
        Guid layoutId, string sourceKind, Guid sourceRefId,
        string category, string severity, string title,
        string? territory, string? description,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(IncidentWriteResult.Fail(Unavailable));
}
