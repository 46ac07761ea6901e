namespace NorraTia.Application.Interfaces;

/// <summary>
/// Allows TCP ingress hosts to asynchronously dispatch decoded occupancy events
/// over an in-memory channel to consumer background workers.
/// </summary>
public interface IRawOccupancyIngress
{
    /// <summary>
    /// Publishes a raw occupancy report to the background queue for processing.
    /// </summary>
    bool Publish(RawOccupancyReport report);

    /// <summary>
    /// Provides an asynchronous stream of raw occupancy reports for background processing.
    /// </summary>
    IAsyncEnumerable<RawOccupancyReport> ReadAllAsync(CancellationToken cancellationToken = default);
}
