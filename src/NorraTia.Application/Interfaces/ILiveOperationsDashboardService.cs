using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The common operations dashboard's access point into RailCommand.
/// </summary>
public interface ILiveOperationsDashboardService
{
    /// <summary>
    /// Get the CTC panel state for the given layout, projected as of the given time.
    /// </summary>
    Task<CtcPanelStateResult> GetStateAsync(
        Guid layoutId,
        DateTimeOffset asOf,
        CancellationToken ct = default);
}

/// <summary>
/// One served CTC panel state, with the time of its last event and of the last successful poll.
/// </summary>
/// <param name="Projection">The served state.</param>
/// <param name="LastEventUtc">Time of the last event reflected in the state.</param>
/// <param name="LastSuccessfulPollUtc">Time of the last successful poll.</param>
public sealed record LiveOperationsStateEntry(
    CtcPanelStateResult Projection, DateTimeOffset LastEventUtc, DateTimeOffset LastSuccessfulPollUtc);
