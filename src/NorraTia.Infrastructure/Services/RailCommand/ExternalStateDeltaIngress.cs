using System.Threading.Channels;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Singleton in-memory ingress channel for external tag-state deltas.
///
/// Producers call <see cref="Publish"/>; the single consumer reads via <see cref="ReadAllAsync"/>.
///
/// The channel is bounded so a slow consumer cannot cause unbounded memory growth; when the
/// buffer fills, the oldest entries are dropped (externals define current state, not
/// historical events, so losing the backlog is acceptable — the next update for a tag
/// restores its value).
/// </summary>
public sealed class ExternalStateDeltaIngress : IExternalStateDeltaIngress
{
    private readonly Channel<ExternalStateDelta> _channel = Channel.CreateBounded<ExternalStateDelta>(
        new BoundedChannelOptions(capacity: 2048)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

    /// <summary>
    /// Pushes a delta onto the ingress channel.
    /// Returns false only when the channel has been completed.
    /// </summary>
    public bool Publish(ExternalStateDelta delta) => _channel.Writer.TryWrite(delta);

    /// <summary>
    /// Streams deltas as they arrive. Only one consumer should subscribe; a second
    /// concurrent reader will compete with the first for messages.
    /// </summary>
    public IAsyncEnumerable<ExternalStateDelta> ReadAllAsync(CancellationToken cancellationToken = default) =>
        _channel.Reader.ReadAllAsync(cancellationToken);
}
