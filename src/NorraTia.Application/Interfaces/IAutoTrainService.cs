/*
 * Declares synchronous control of automated trains, keyed by layout id and auto-train id.
 * StartAutoTrain returns a handle. Routes are lists of block id strings that feed IsRouteClear and
 * ReserveRoute, and ReleaseReservations releases a train's reservations. ProcessTick advances by a
 * simulated elapsed time.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Runs automated trains on a layout: routing, block reservations and per-tick progress.
/// </summary>
public interface IAutoTrainService
{
    AutoTrainHandle StartAutoTrain(Guid layoutId, Guid organizationId, AutoTrainRequest request);

    void StopAutoTrain(Guid layoutId, Guid autoTrainId);

    void PauseAutoTrain(Guid layoutId, Guid autoTrainId);

    void ResumeAutoTrain(Guid layoutId, Guid autoTrainId);

    IReadOnlyList<AutoTrainStatus> GetAutoTrainStatuses(Guid layoutId);

    /// <summary>
    /// Returns null as a possible result, unlike the list version.
    /// </summary>
    AutoTrainStatus? GetAutoTrainStatus(Guid layoutId, Guid autoTrainId);

    /// <summary>
    /// Unlike the other route members, this one also needs the organization id.
    /// </summary>
    List<string> FindRoute(Guid layoutId, Guid organizationId, string fromBlockId, string toBlockId);

    bool IsRouteClear(Guid layoutId, List<string> routeBlockIds);

    bool ReserveRoute(Guid layoutId, Guid autoTrainId, List<string> routeBlockIds);

    void ReleaseReservations(Guid layoutId, Guid autoTrainId);

    IReadOnlyList<AutoTrainConflict> DetectConflicts(Guid layoutId);

    void ProcessTick(Guid layoutId, TimeSpan simulatedElapsed);
}


