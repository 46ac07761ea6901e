using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Consumes one classified raw occupancy signal into the handoff ledger.
/// </summary>
public interface ITrainHandoffService
{
    /// <summary>
    /// Each call consumes exactly one classified signal.
    /// </summary>
    Task<TrainHandoffOutcome> HandleRawOccupancyAsync(RawOccupancySignal signal, CancellationToken cancellationToken = default);
}
