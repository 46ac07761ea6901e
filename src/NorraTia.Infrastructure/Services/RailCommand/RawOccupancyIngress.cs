/*
 * Bounded queue of 2048 reports for any number of publishers and one reader. When it is full,
 * Publish still succeeds and the oldest unread report is discarded.
 */
using System.Threading.Channels;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class RawOccupancyIngress : IRawOccupancyIngress
{
    private readonly Channel<RawOccupancyReport> _channel = Channel.CreateBounded<RawOccupancyReport>(new BoundedChannelOptions(2048)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = false,
    });

    public bool Publish(RawOccupancyReport report) => _channel.Writer.TryWrite(report);

    public IAsyncEnumerable<RawOccupancyReport> ReadAllAsync(CancellationToken cancellationToken = default)
        => _channel.Reader.ReadAllAsync(cancellationToken);
}
