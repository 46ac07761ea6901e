using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Projects a <see cref="TrainState"/> into the consumer-facing <see cref="TrainView"/>.
/// </summary>
public interface ITrainViewAssembler
{
    Task<TrainView> AssembleAsync(Guid organizationId, Guid layoutId, TrainState train, CancellationToken cancellationToken = default);
}

/// <summary>
/// Tells a simulated source apart from a live physical one, and marks when physical hardware cannot
/// be reached.
/// </summary>
public enum OperationsStateSourceKind
{
    /// <summary>
    /// Backed by the local simulation.
    /// </summary>
    LocalSim,
    PhysicalLive,
    /// <summary>
    /// A physical layout was expected but could not be reached.
    /// </summary>
    PhysicalUnavailable,
    /// <summary>Live operational data projected from the UE5 adapter.</summary>
    LiveUe5,
}
