using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Per-train permission check layered on top of the session-level subscription gate.
/// </summary>
public interface ITrainGatingService
{
    /// <summary>
    /// Returns whether the train is permitted.
    /// </summary>
    Task<bool> IsPermittedAsync(Guid organizationId, Guid layoutId, Guid? trainDescriptionId, TrainView train, CancellationToken cancellationToken = default);
}
