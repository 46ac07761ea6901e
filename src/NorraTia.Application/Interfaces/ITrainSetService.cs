/*
 * Manages train sets of ConsistVehicle entries per layout: creating, joining two sets at a
 * coupling end, splitting one at an index, adding, removing, reversing and picking the active cab.
 * It also covers function forwarding rules and derived properties such as brake distance at a
 * given speed.
 */
namespace NorraTia.Application.Interfaces;

public interface ITrainSetService
{
    TrainSet CreateTrainSet(Guid layoutId, TrainSetRequest request);
    TrainSet GetTrainSet(Guid layoutId, Guid trainSetId);
    IReadOnlyList<TrainSet> GetAllTrainSets(Guid layoutId);
    /// <summary>
    /// Two set ids go in and one joined TrainSet comes back.
    /// </summary>
    TrainSet JoinTrainSets(Guid layoutId, Guid trainSetId1, Guid trainSetId2, CouplingEnd couplingEnd);
    (TrainSet, TrainSet)? SeparateTrainSet(Guid layoutId, Guid trainSetId, int separateAtIndex);
    /// <summary>
    /// insertAtIndex is optional and nullable.
    /// </summary>
    bool AddVehicle(Guid layoutId, Guid trainSetId, ConsistVehicle vehicle, int? insertAtIndex = null);
    bool RemoveVehicle(Guid layoutId, Guid trainSetId, Guid vehicleId);
    void ReverseTrainSet(Guid layoutId, Guid trainSetId);
    void SetActiveCab(Guid layoutId, Guid trainSetId, Guid vehicleId);
    void SetFunctionForwarding(Guid layoutId, Guid trainSetId, FunctionForwardingRule rule);
    IReadOnlyList<FunctionForwardingRule> GetFunctionForwarding(Guid layoutId, Guid trainSetId);
    TrainSetProperties CalculateProperties(Guid layoutId, Guid trainSetId);
    decimal CalculateBrakeDistance(Guid layoutId, Guid trainSetId, int currentSpeedMph);
    void DeleteTrainSet(Guid layoutId, Guid trainSetId);
}
