namespace NorraTia.Application.Interfaces;

/// <summary>
/// Takes a car and says "based on what's on your waybill + what orders exist,
/// here's where you go." Every car, full stop. No exceptions.
///
/// This is the dispatcher's brain. When car shows up at a unit train staging track,
/// the router already knows: Unit Train #42444, Board transload, left-to-right
/// position 3, building a unit grain blocks for outbound. Nobody tells it where
/// to go. It just knows.
/// </summary>
public interface ICarRoutingService
{
    /// <summary>
    /// What do you do with this car right now?
    /// Reads waybill → routing order → order needs → best track.
    /// </summary>
    Task<RoutingDecision> RouteCarAsync(Guid carCardId, CancellationToken ct = default);

    /// <summary>
    /// Route every car in an operation. Batch job. Every car gets a decision.
    /// </summary>
    Task<List<RoutingDecision>> RouteAllCarsAsync(Guid layoutId, Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Execute a move. Car card → CarLocation row → CarCard.CurrentTrackId update.
    /// The 3-table sync happens here, once, correctly.
    /// </summary>
    Task<MoveCarResult> MoveCarAsync(Guid carCardId, Guid destinationTrackId, CancellationToken ct = default);
}
