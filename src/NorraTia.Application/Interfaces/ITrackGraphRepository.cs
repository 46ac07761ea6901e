using NorraTia.Domain.Topology;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Mediator-facing entry point for loading a layout's <see cref="TrackGraph"/>.
/// </summary>
public interface ITrackGraphRepository
{
    /// <summary>
    /// Takes no default token, so every caller must pass a cancellation token on purpose.
    /// </summary>
    Task<TrackGraph> LoadAsync(Guid layoutId, CancellationToken cancellationToken);
}
